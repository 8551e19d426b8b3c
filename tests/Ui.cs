using System;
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
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object form, string name)
        {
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
                throw ex.InnerException;
            }
        }

        public static void Click(object form, string handler)
        {
            Call(form, handler, form, EventArgs.Empty);
        }

        /// <summary>Runs the message loop until the condition holds or the seconds are up.</summary>
        public static bool Pump(Func<bool> until, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(20);
            }
            return until();
        }
    }
}
