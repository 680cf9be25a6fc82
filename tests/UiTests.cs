/*
 * xUnit tests that drive the UI controls without showing a window. The constructor runs
 * TestEnv.Init before each test, Raise calls a control's protected handler by reflection, and
 * ClickAt sends a left-button press and release at a given x.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CrazySound.Tests
{
    public class UiTests
    {
        public UiTests() { TestEnv.Init(); }

        // Calls a protected event method (OnClick, OnMouseDown...) as the window would.
        static void Raise(Control c, string name, EventArgs e)
        {
            c.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        static void ClickAt(Control c, int x)
        {
            // The y value is fixed at 10, with one click and no wheel delta.
            var e = new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0);
            Raise(c, "OnMouseDown", e);
            Raise(c, "OnMouseUp", e);
        }

        [Fact]
        public void DbFracPutsSilenceAtZeroFullScaleAtOneAndIsLinearInDb()
        {
            Assert.Equal(0f, Theme.DbFrac(0f));
            Assert.Equal(0f, Theme.DbFrac(0.001f));
            Assert.Equal(1f, Theme.DbFrac(1f));
            Assert.Equal(1f, Theme.DbFrac(1.5f));
            // An amplitude of 10^(-12/20), about 0.251, is -12 dB and maps to 0.8. With 0.001 (-60
            // dB) at zero, the scale spans 60 dB: 1 - 12/60 = 0.8.
            Assert.Equal(0.8f, Theme.DbFrac((float)Math.Pow(10, -12 / 20.0)), 3);
            float last = 0;
            // Steps by 1.3x from just above -60 dB to below full scale, and each result must be
            // strictly higher than the last.
            for (float p = 0.0015f; p < 1; p *= 1.3f)
            {
                float f = Theme.DbFrac(p);
                Assert.True(f > last);
                last = f;
            }
        }

        [Fact]
        public void ToggleRaisesCheckedChangedOnlyOnAChange()
        {
            var t = new Toggle("x", false);
            int n = 0;
            t.CheckedChanged += (s, e) => n++;
            t.Checked = false;
            Assert.Equal(0, n);
            t.Checked = true;
            t.Checked = true;
            Assert.Equal(1, n);
            // A click flips the state and counts as a change.
            Raise(t, "OnClick", EventArgs.Empty);
            Assert.False(t.Checked);
            Assert.Equal(2, n);
        }

        [Fact]
        public void MiniMeterClipStaysLitAfterQuieterPeaksUntilReset()
        {
            var m = new MiniMeter();
            m.Push(0.9f);
            Assert.False(m.Clip);
            m.Push(1f);
            // Quieter pushes do not clear the clip flag; only assigning false does.
            m.Push(0.1f);
            m.Push(0f);
            Assert.True(m.Clip);
            m.Clip = false;
            m.Push(0.5f);
            Assert.False(m.Clip);
        }

        [Fact]
        public void SeekBarReportsTheClampedFractionOnlyWhenItCanSeek()
        {
            // The track runs from x = 46 to 246 on a 292 px bar.
            var s = new SeekBar { Width = 292, Height = 34 };
            float? got = null;
            s.Seek += v => got = v;
            ClickAt(s, 96);
            // Clicks report nothing until CanSeek is set.
            Assert.Null(got);
            s.CanSeek = true;
            ClickAt(s, 96);
            // (96 - 46) / 200 = 0.25.
            Assert.Equal(0.25f, got.Value, 3);
            // A click past the track end clamps to 1.
            ClickAt(s, 900);
            Assert.Equal(1f, got.Value);
        }
    }
}
