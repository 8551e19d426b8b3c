/*
 * Test helpers that reach Form_Main's private fields and handlers by reflection and drive its
 * message loop from the test thread. Start shows the window as the program does. Pump runs
 * Application.DoEvents until a condition holds, which lets the form's timers, Shown event and
 * worker completions run. Settle and Close build on Pump, waiting until no BackgroundWorker field
 * is busy. Answer and ChooseFile must be called before the code that opens a modal dialog: that
 * dialog blocks the test thread, and the timer they start ticks inside the dialog's own loop.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MelneNo.Tests
{
    /// <summary>
    /// Reaches the form's private members, and pumps its messages while its workers run.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Static is included so static members of Form_Main are found too; for those the form
        /// argument is ignored.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object form, string name)
        {
            // An unknown name makes GetField return null and ends in a NullReferenceException, and
            // a wrong T fails the cast.
            return (T)typeof(Form_Main).GetField(name, Any).GetValue(form);
        }

        public static void SetField(object form, string name, object value)
        {
            typeof(Form_Main).GetField(name, Any).SetValue(form, value);
        }

        public static object Call(object form, string name, params object[] args)
        {
            try
            {
                return typeof(Form_Main).GetMethod(name, Any).Invoke(form, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so a test sees the handler's own exception.
                throw ex.InnerException;
            }
        }

        public static void Click(object form, string handler)
        {
            // Click handlers take (sender, EventArgs); the form itself is passed as the sender.
            Call(form, handler, form, EventArgs.Empty);
        }

        /// <summary>Creates and shows the window as Program does (Load, then Shown starts the program check).</summary>
        public static Form_Main Start()
        {
            // Resets shared static state that other tests may have changed, and points the SQL
            // source at the local SqlServer port before Show raises Load.
            Global.Search_Product_Count = 1;
            Global.SW_Server = new Global.SW_Info();
            Form_Main form = new Form_Main();
            SetField(form, "SQL_Data_Source", "127.0.0.1," + SqlServer.Port);
            form.Show();
            return form;
        }

        /// <summary>An embedded resource of the program, e.g. Resource("EEPROM.X_[3.0].bin").</summary>
        public static byte[] Resource(string name)
        {
            // The resource name is prefixed with MelneNo.Resources.; an unknown name gives a null
            // stream.
            using (System.IO.Stream stream = typeof(Form_Main).Assembly.GetManifestResourceStream("MelneNo.Resources." + name))
            {
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        public static bool Visible(object form, string control)
        {
            return Field<Control>(form, control).Visible;
        }

        /// <summary>Stops further searches and lets the window's Shown and its workers run out.</summary>
        public static void Settle(Form_Main form)
        {
            // The flag is set before pumping, so work started during the pumps already sees it.
            SetField(form, "update_status", true);
            // A fixed one-second pump lets Shown and its queued work start. Without it, workers
            // not yet started would look idle and the busy check below could pass at once.
            Pump(() => false, 1);
            Pump(delegate
            {
                // Scans every BackgroundWorker field by reflection and waits up to 120 seconds
                // until none is busy.
                foreach (FieldInfo f in typeof(Form_Main).GetFields(Any))
                    if (f.FieldType == typeof(System.ComponentModel.BackgroundWorker) && ((System.ComponentModel.BackgroundWorker)f.GetValue(form)).IsBusy) return false;
                return true;
            }, 120);
        }

        public static void Close(Form_Main form)
        {
            Settle(form);
            form.Dispose();
        }

        /// <summary>Answers the next dialog of that type (the update question, or "MessageBoxForm") once it is open.</summary>
        public static void Answer(DialogResult answer, string dialog = "Form_Msg_UpdateQuestion")
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // OpenForms is copied into a list because setting DialogResult closes the dialog
                // and changes the collection while it is being enumerated.
                foreach (Form open in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    if (open.GetType().Name == dialog)
                    {
                        // Disposing the timer on the first match means only one dialog is
                        // answered.
                        timer.Dispose();
                        // Setting DialogResult on a modal form closes it, and ShowDialog returns
                        // this value.
                        open.DialogResult = answer;
                        return;
                    }
                }
            };
            timer.Start();
        }

        /// <summary>Types the path into the next open-file dialog and presses Open; null presses Cancel.</summary>
        public static void ChooseFile(string path)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form open in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    // The file dialog is recognised by its type name containing CommonDialog.
                    if (!open.GetType().FullName.Contains("CommonDialog")) continue;
                    timer.Dispose();
                    foreach (Control c in open.Controls)
                        if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown && path != null) c.Text = path;
                    foreach (Control c in open.Controls)
                        if (c is Button && c.Text == (path != null ? "Open" : "Cancel")) ((Button)c).PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>Runs the message loop until the condition holds or the seconds are up.</summary>
        public static bool Pump(Func<bool> until, int seconds)
        {
            // The deadline is wall-clock time. The condition is tested after every DoEvents, with
            // a 20 ms pause between rounds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(20);
            }
            // A last test means a condition that became true right at the deadline still counts.
            return until();
        }
    }
}
