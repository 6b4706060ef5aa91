/*
 * Opens MainForm on its own STA thread, waits for the check to finish, then reads the program
 * list, the score, the status chips and the report preview. A WinForms timer polls the status
 * label, so each read happens on the UI thread that owns the controls. Controls are found by their
 * accessible name or text through a recursive walk, which keeps the test independent of the
 * layout. Results are copied into local variables, and any exception is saved and asserted on the
 * test thread after Join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TortaNor.Tests
{
    /// <summary>The window, opened as Program opens it, on the PC of tests/data (needs a display: xvfb-run).</summary>
    public class MainFormTests
    {
        static IEnumerable<Control> All(Control c)
        {
            // Depth first: each child comes before its own descendants, and the form itself is not
            // included.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        static string[] Names(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void WindowChecksThePcAndShowsProgramsReadinessAndReport()
        {
            Pc.InProcess();
            string[] programs = null, review = null, chips = null;
            string score = null, preview = null;
            Exception error = null;
            Thread ui = new Thread(delegate ()
            {
                try
                {
                    // The form is created on the same thread as Application.Run, which WinForms
                    // requires for its controls.
                    MainForm form = new MainForm();
                    System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };
                    poll.Tick += delegate
                    {
                        string status = All(form).Single(c => c.AccessibleName == "Prüfstatus").Text;
                        // Polling continues until the status reports success or partial success;
                        // any other text means the check is still running.
                        if (!status.StartsWith("Erfolg:") && !status.StartsWith("Teilweise:")) return;
                        poll.Stop();
                        ListView list = (ListView)All(form).Single(c => c.AccessibleName == "Installierte Programme");
                        programs = Names(list);
                        score = All(form).OfType<Label>().Single(l => l.Text.StartsWith("Bereitschaft:")).Text;
                        chips = All(form).OfType<Label>().Where(l => l.Parent is FlowLayoutPanel).Select(l => l.Text).ToArray();
                        preview = All(form).Single(c => c.AccessibleName == "Berichtsvorschau").Text;
                        // Ticking the review filter refilters the same ListView, so the second
                        // Names call reads the filtered items.
                        All(form).OfType<CheckBox>().Single(c => c.Text == "&Klärungsbedarf").Checked = true;
                        review = Names(list);
                        // Closing the form ends Application.Run, which lets the thread finish and
                        // Join return.
                        form.Close();
                    };
                    // The timer starts only once the form is shown, so the first Tick finds the
                    // controls already created.
                    form.Shown += delegate { poll.Start(); };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // A thread that is still running after five minutes counts as a hang and fails the
            // test.
            Assert.True(ui.Join(TimeSpan.FromMinutes(5)));
            Assert.Null(error);
            Assert.Equal(new[] { "Mozilla Firefox (x64 de)", "VLC media player", "VLC Media Player", "Microsoft Office Professional Plus 2021",
                "EA app", "Lexware buchhalter 2024", "Contoso Etikettendruck <Pro>" }, programs, StringComparer.OrdinalIgnoreCase);
            // Only the unknown, WINE and KEINE entries stay after filtering, which matches
            // Report.NeedsReview.
            Assert.Equal(new[] { "EA app", "Lexware buchhalter 2024", "Contoso Etikettendruck <Pro>" }, review);
            Assert.Equal("Bereitschaft: 62 / 100", score);
            Assert.Equal(new[] { "Kompatibel  3", "Prüfen  2", "Blocker  1" }, chips);
            Assert.Contains(" Umstiegs-Check 1.2.3 - Bericht vom ", preview.Split('\n')[0]);
            // The preview uses CRLF line ends, unlike the saved file that the hardware tests
            // normalise.
            Assert.Contains("\r\nSeriennummer (BIOS): ****YZ\r\n", preview);
        }
    }
}
