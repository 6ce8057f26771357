/*
 * Lets tests drive WinForms code that opens modal dialogs. A Dialogs instance polls the open forms
 * every 100 ms on a WinForms timer, records each newly seen visible modal form's text once, and
 * posts the next queued answer to it, clicking OK when none is left. A WinForms timer ticks only
 * on a thread that processes messages, such as one inside a modal dialog's loop, so instances are
 * created inside OnUiThread, whose single STA background thread runs queued work one item at a
 * time. Pump processes messages while a test waits for a condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Melretro.HyperVVhd.Tests
{
    /// <summary>
    /// Answers the modal dialogs that a form opens, in turn, and notes each one's text. A dialog
    /// with no answer left gets OK.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly System.Windows.Forms.Timer _Timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Queue<Action<Form>> _Answers;
        private readonly HashSet<Form> _Answered = new HashSet<Form>();

        public Dialogs(params Action<Form>[] answers)
        {
            _Answers = new Queue<Action<Form>>(answers);
            _Timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // HashSet.Add returns false for a form already seen, so a dialog that stays
                    // open across ticks is recorded and answered only once.
                    if (form.Modal && form.Visible && _Answered.Add(form))
                    {
                        // The text is read by reflection from this non-public field when the form
                        // has it, falling back to the form's caption.
                        var text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        Texts.Add(text != null ? (string)text.GetValue(form) : form.Text);
                        Action<Form> answer = _Answers.Count > 0 ? _Answers.Dequeue() : Click("OK");
                        // BeginInvoke posts the answer to run after the tick handler returns
                        // rather than inside it.
                        form.BeginInvoke(answer, form);
                    }
                }
            };
            _Timer.Start();
        }

        public List<string> Texts { get; } = new List<string>();

        public static Action<Form> Click(string button)
        {
            // Ampersands are removed so that "&OK" matches "OK"; First throws if no button has
            // that text.
            return form => Controls(form).OfType<Button>().First(b => b.Text.Replace("&", string.Empty) == button).PerformClick();
        }

        public static IEnumerable<Control> Controls(Control parent)
        {
            // Depth-first order: each control is followed by all of its descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>
        /// Runs a test's window work on the one thread that owns every window of the test run.
        /// </summary>
        public static void OnUiThread(Action work)
        {
            if (UiThread == null)
            {
                // The thread loops for the life of the process over the blocking collection; being
                // a background thread, it does not keep the process alive.
                UiThread = new Thread(() => { foreach (Action item in UiWork.GetConsumingEnumerable()) item(); }) { IsBackground = true };
                UiThread.SetApartmentState(ApartmentState.STA);
                UiThread.Start();
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    // The exception is captured here and rethrown on the calling thread, with a
                    // TargetInvocationException unwrapped to its inner exception.
                    try { work(); } catch (Exception e) { error = e; }
                    done.Set();
                });
                // The caller blocks until its work has run, so work from several tests is
                // serialised on the one thread.
                done.Wait();
            }
            if (error != null)
            {
                throw error is TargetInvocationException ? error.InnerException : error;
            }
        }

        private static Thread UiThread;

        /// <summary>Processes window messages until the condition holds (30 s at most).</summary>
        public static void Pump(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            // A condition that never holds returns after about 30 s; the final DoEvents handles
            // messages posted during the last check.
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
        }

        public void Dispose()
        {
            _Timer.Dispose();
        }
    }
}
