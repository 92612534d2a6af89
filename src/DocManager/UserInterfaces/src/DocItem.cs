using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using CMCCommon;


namespace DocManager
{
    /// <summary>
    /// Document supervised by the document opener.
    /// </summary>
    public class DocItem
    {
        /** Document to open. */
        public string Name;
        /** Process in control. */
        public Process Process;
        /** Properties of document. */
        public Dictionary<string, string> Properties;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DocItem()
        {
        }

        /// <summary>
        /// Applies properties for a given document.
        /// If document is set TO be closed, depending on the exit type:
        ///     - no save: the process is killed;
        ///     - allow save: the main window is closed;
        ///     - delete: the process is killed and the file is deleted;
        ///     - otherwise the main window is closed;
        /// If document is set TO be opened:
        ///     - document is opened;
        /// </summary>
        public void ApplyProperties()
        {
            string l_State;
            string l_Exit;
            bool l_Closed = false;

            // Without properties there is nothing to apply; a missing or unrecognised state value
            // also leaves the document untouched.
            if (Properties == null)
                return;

            Properties.TryGetValue(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, out l_State);
            Properties.TryGetValue(CMCCommonDefs.RROBJ_DOCCTRL_PROP_EXITTYPE, out l_Exit);

            if (l_State != null)
            {
                if (l_State.Equals(CMCCommonDefs.RROBJ_DOCSTATE_NAME_CLOSED))
                {
                    if (l_Exit != null)    // Set exit type.
                    {
                        // Kill ends the process without giving it a chance to save;
                        // CloseMainWindow below only asks, so the application may prompt or
                        // refuse.
                        if (l_Exit.Equals(CMCCommonDefs.RROBJ_DOCEXITTYPE_NAME_NOSAVE))
                        {
                            if (this.Process != null && !this.Process.HasExited)
                            {
                                this.Process.Kill();
                                l_Closed = true;
                            }
                        }
                        else if (l_Exit.Equals(CMCCommonDefs.RROBJ_DOCEXITTYPE_NAME_ALLOWSAVE))
                        {
                            if (this.Process != null && !this.Process.HasExited)
                            {
                                this.Process.CloseMainWindow();
                                l_Closed = true;
                            }
                        }
                        else if (l_Exit.Equals(CMCCommonDefs.RROBJ_DOCEXITTYPE_NAME_DELETE))
                        {
                            if (this.Process != null && !this.Process.HasExited)
                            {
                                this.Process.Kill();
                                l_Closed = true;
                            }

                            // Kill does not wait for the process to end, so the file may still be
                            // locked. There are up to 10 attempts, 200 ms apart (about 2 s),
                            // retried only on IOException. Any other exception propagates, and
                            // after the tenth failure the file is left in place without an error.
                            if (File.Exists(Name) == true)
                            {
                                for (Int32 i = 0; i < 10; i++)
                                {
                                    try
                                    {
                                        File.Delete(Name);
                                    }
                                    catch (IOException)
                                    {
                                        Thread.Sleep(200);
                                        continue;
                                    }

                                    break;
                                }
                            }
                        }
                    }

                    // If document was not closed yet, close main window.
                    if (this.Process != null && l_Closed == false)
                    {
                        // Reached when the exit type is missing or unrecognised, or when the
                        // chosen branch found no running process.
                        this.Process.CloseMainWindow();
                        l_Closed = true;
                    }
                }
                else if (l_State.Equals(CMCCommonDefs.RROBJ_DOCSTATE_NAME_OPENED))
                {
                    // Replaces any earlier process reference; EnableRaisingEvents is required for
                    // the Exited event that DocumentOpener subscribes to.
                    this.Process = Process.Start(this.Name);
                    if (this.Process != null)    // Null when no new process was started.
                        this.Process.EnableRaisingEvents = true;
                }
            }            
        }
    }
}
