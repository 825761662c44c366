/*
 * Lets tests run the launcher's window on the test thread. PumpUntil and Pump process queued
 * window messages while waiting, and Find and Click locate controls by the start of their text.
 * AnswerNextDialog answers a modal box from a timer that ticks inside the box's own message loop,
 * and Get reads private fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WelsaTo.Tests
{
    /// <summary>
    /// Drives the launcher's window in-process: finds controls by text, pumps the message queue,
    /// answers modal boxes and reads the form's private state.
    /// </summary>
    internal static class Ui
    {
        public static void PumpUntil(Func<bool> done, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is tested before the timeout, so a condition that is already true
                // returns at once whatever the limit.
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("UI state not reached");
                // DoEvents runs queued messages, timer ticks and invoked callbacks on this thread
                // while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(double seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Uses PumpUntil's default 60-second limit, so asking to wait longer than that throws
            // TimeoutException.
            PumpUntil(() => sw.Elapsed.TotalSeconds >= seconds);
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth-first, each control before its children, so Find returns the first match in
            // that order.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string textStart) where T : Control
        {
            foreach (Control c in All(root))
            {
                // Prefix match with ordinal, case-sensitive comparison, so "<" matches any control
                // whose text starts with "<".
                if (c is T && c.Text.StartsWith(textStart, StringComparison.Ordinal)) return (T)c;
            }
            return null;
        }

        public static void Click(Control root, string buttonText)
        {
            // When no button matches, Find returns null and this line throws
            // NullReferenceException.
            Find<Button>(root, buttonText).PerformClick();
        }

        /// <summary>
        /// Answers the next modal box with the named button, as a user would, and collects the
        /// texts it shows.
        /// </summary>
        public static List<string> AnswerNextDialog(string buttonText)
        {
            List<string> seen = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    // The launcher's own window is skipped, and the first other open form is taken
                    // as the box.
                    if (f is LauncherForm) continue;
                    // Stopped before clicking, so only one box is answered.
                    timer.Stop();
                    foreach (Control c in All(f)) seen.Add(c.Text);
                    Click(f, buttonText);
                    return;
                }
            };
            timer.Start();
            // Returned empty and filled when the timer fires, so callers must start this before
            // the click that opens the box.
            return seen;
        }

        public static T Get<T>(object o, string field)
        {
            // Searches only the object's runtime type, so a private field declared in a base class
            // is not found; the cast must match the stored type exactly, such as int for an int
            // field.
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }
    }
}
