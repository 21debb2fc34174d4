/*
 * Checks that edits on the settings page persist, that the screenshot start draws the window
 * together with its effects, and that the written icon holds the expected PNG images. The first
 * test saves by closing the form, reloads launcher-settings.json into a second form and checks the
 * page shows the saved values. It then deletes that file and sets Fx.Enabled back to true, because
 * Fx holds shared state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ValuesChangedOnTheSettingsPageAreSavedAndShownAgain()
        {
            Support.OnUi(delegate
            {
                MainForm form = new MainForm(AppSettings.Load());
                form.Show();
                form.ShowPage(form.SettingsView);
                SettingsPage page = form.SettingsView;
                Support.Field<TextInput>(page, "user").Text = "Alex";
                // A two-letter name turns the note to the danger colour, and the saved name stays
                // Alex.
                Support.Field<TextInput>(page, "user").Text = "ab";
                Assert.Equal(Theme.Danger, Support.Field<Caption>(page, "userNote").Color);
                Support.Field<TextInput>(page, "java").Text = "/opt/jdk/bin/java";
                // Index 4 of the RAM list is saved as 8192 MB and index 3 of the frame-rate list
                // as 165.
                Support.Field<Dropdown>(page, "ram").SelectedIndex = 4;
                Support.Field<Dropdown>(page, "fps").SelectedIndex = 3;
                // Switching effects off changes Fx at once, before anything is saved.
                Support.Click(Support.Field<Toggle>(page, "effects"));
                Assert.False(Fx.Enabled);
                Assert.Equal(165, Fx.Fps);
                form.Close();

                AppSettings saved = AppSettings.Load();
                Assert.Equal("Alex", saved.Username);
                Assert.Equal("/opt/jdk/bin/java", saved.Java);
                Assert.Equal(8192, saved.RamMb);
                Assert.Equal(165, saved.EffectsFps);
                Assert.False(saved.Effects);

                MainForm again = new MainForm(saved);
                again.Show();
                again.ShowPage(again.SettingsView);
                Assert.Equal("Alex", Support.Field<TextInput>(again.SettingsView, "user").Text);
                Assert.Equal(4, Support.Field<Dropdown>(again.SettingsView, "ram").SelectedIndex);
                Assert.False(Support.Field<Toggle>(again.SettingsView, "effects").Checked);
                again.Close();
                File.Delete(Path.Combine(Paths.Root, "launcher-settings.json"));
                Fx.Enabled = true;
            });
        }

        [Fact]
        public void TheScreenshotStartDrawsTheWindowWithItsEffects()
        {
            string file = Path.Combine(Paths.Root, "shot.png");
            // Runs the built assembly under mono with the stub config and --screenshot, which must
            // write the PNG and exit within the 90 seconds allowed.
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "--config \"" + Path.Combine(Support.Repo, "stubs", "win32", "abyss-mono.config") + "\" \""
                + typeof(MainForm).Assembly.Location + "\" --screenshot \"" + file + "\"");
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(90000));
            using (Bitmap shot = new Bitmap(file))
            {
                // The image has the window's size, 1240 by 800 scaled through Theme.S.
                Assert.Equal(new Size(Theme.S(1240), Theme.S(800)), shot.Size);
                // The spinning logo in the title bar is drawn by the effects, not by the window.
                Rectangle logo = TitleBar.LogoRect;
                bool lit = false;
                // Any pixel in the logo area whose blue channel is above 200 counts as drawn.
                for (int x = logo.Left; x < logo.Right; x++)
                    for (int y = logo.Top; y < logo.Bottom; y++)
                        lit |= shot.GetPixel(x, y).B > 200;
                Assert.True(lit);
            }
        }

        [Fact]
        public void TheIconFileHoldsSevenPngSizes()
        {
            string file = Path.Combine(Paths.Root, "abyss.ico");
            Logo.WriteIcon(file);
            byte[] ico = File.ReadAllBytes(file);
            // In the ICO header, the image count is the little-endian 16-bit value at offset 4.
            Assert.Equal(7, BitConverter.ToUInt16(ico, 4));
            int[] sizes = { 16, 24, 32, 48, 64, 128, 0 };
            for (int i = 0; i < 7; i++)
            {
                // Each 16-byte directory entry starts with the width byte, where 0 means 256, and
                // holds the image's data offset at byte 12; the data there must begin with the PNG
                // signature bytes 0x89 and 'P'.
                Assert.Equal(sizes[i], ico[6 + 16 * i]);
                int offset = (int)BitConverter.ToUInt32(ico, 6 + 16 * i + 12);
                Assert.Equal(0x89, ico[offset]);
                Assert.Equal((byte)'P', ico[offset + 1]);
            }
        }
    }
}
