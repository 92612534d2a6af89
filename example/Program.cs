using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using CMCCommon;
using DocManager;


namespace Example
{
    /// <summary>
    /// Opens the documents named on the command line and closes them after Enter.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Usage: Example.exe EXITTYPE|- DOCUMENT...
        /// </summary>
        /// <param name="a_Args">Exit type (NoSave, AllowSave, Delete) or -, then the documents.</param>
        public static void Main(string[] a_Args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            DocumentOpener l_Opener = new DocumentOpener();
            l_Opener.DocumentClosed += delegate (string a_Name)
            {
                Console.WriteLine("closed: " + a_Name);
            };

            // Starts at 1 because the first argument is the exit type, not a document.
            for (int i = 1; i < a_Args.Length; i++)
            {
                Dictionary<string, string> l_Properties = new Dictionary<string, string>();
                l_Properties.Add(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, CMCCommonDefs.RROBJ_DOCSTATE_NAME_OPENED);
                // With "-" no exit type is passed, so Close uses whatever exit type the opener
                // applies by default.
                if (a_Args[0] != "-")
                    l_Properties.Add(CMCCommonDefs.RROBJ_DOCCTRL_PROP_EXITTYPE, a_Args[0]);
                l_Opener.Open(a_Args[i], l_Properties);
            }

            // Documents stay open until Enter is pressed.
            Console.ReadLine();
            for (int i = 1; i < a_Args.Length; i++)
                l_Opener.Close(a_Args[i]);
            // Gives DocumentClosed a second to be raised and printed before Main returns.
            Thread.Sleep(1000);
        }
    }
}
