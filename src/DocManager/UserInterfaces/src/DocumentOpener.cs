using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Collections.ObjectModel;

using CMCCommon;


namespace DocManager
{
    /// <summary>
    /// Opens, closes and supervises documents.
    /// </summary>
    public class DocumentOpener
    {
        /// <summary>
        /// Delegate DocumentClosed.
        /// </summary>
        /// <param name="a_Name">Document name.</param>
        public delegate void eventDocumentClosed(string a_Name);
        /** DocumentClosed event. */
        public event eventDocumentClosed DocumentClosed;
        /** Collection of documents beeing supervised. */
        private Collection<DocItem> m_Collection;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DocumentOpener()
        {
            // The collection also serves as the lock object; every read or change of it is made
            // under lock(m_Collection).
            this.m_Collection = new Collection<DocItem>();
        }

        /// <summary>
        /// Applies properties for a given document <a_Item>.
        /// Runs as a thread pool work item.
        /// If document is set TO be opened:
        ///     - document is opened and its process exit is supervised;
        /// If document is set TO be closed:
        ///     - document is closed as specified by its exit type;
        /// </summary>
        /// <param name="a_Item">DocItem to apply properties.</param>
        public void ApplyProperties(object a_Item)
        {
            DocItem l_DocItem = (DocItem)a_Item;
            if (l_DocItem == null)
                return;

            // Runs on a thread-pool thread, where an unhandled exception would end the process, so
            // failures are only traced.
            try
            {
                // Exited is subscribed only when this call started the process, so re-applying
                // properties to a running document never attaches the handler twice.
                bool l_WasRunning = l_DocItem.Process != null;
                l_DocItem.ApplyProperties();

                if (!l_WasRunning && l_DocItem.Process != null)
                {
                    // If the process exits between subscribing and the check below,
                    // OnProcessExited runs twice. The second call finds the item already removed,
                    // so DocumentClosed is raised once.
                    l_DocItem.Process.Exited += new EventHandler(OnProcessExited);
                    // Exited before the handler was attached: report it here.
                    if (l_DocItem.Process.HasExited)
                        OnProcessExited(l_DocItem.Process, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// One step open. Queues a work item that opens a
        /// document with <a_File>.
        /// </summary>
        /// <param name="a_File">File to open</param>
        public void Open(string a_File)
        {
            // A bare open requests only the opened state; no exit type is set.
            Dictionary<string, string> l_Properties = new Dictionary<string, string>();
            l_Properties.Add(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, CMCCommonDefs.RROBJ_DOCSTATE_NAME_OPENED);
            Open(a_File, l_Properties);
        }

        /// <summary>
        /// One step open. Queues a work item that opens a
        /// document with <a_File> that contains <a_Properties>.
        /// </summary>
        /// <param name="a_File">File to open</param>
        /// <param name="a_Properties">Properties of document</param>
        public void Open(string a_File, Dictionary<string, string> a_Properties)
        {

            if (this.m_Collection == null)
                return;
            try
            {
                DocItem l_NewItem = new DocItem();
                l_NewItem.Name = a_File;
                l_NewItem.Properties = a_Properties;
                // Added before the work item is queued, so Close and SetProperties can find the
                // document even before its process has started.
                lock (this.m_Collection)
                    this.m_Collection.Add(l_NewItem);

                // Queue a work item to process request.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplyProperties), l_NewItem);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Close document with a given name (<a_File>).
        /// Doesn't set properties.
        /// </summary>
        /// <param name="a_File">File to close.</param>
        public void Close(string a_File)
        {
            Close(a_File, null);
        }

        /// <summary>
        /// Close documents with a given name (<a_File>).
        /// Set properties listed in <a_Properties> and then close.
        /// </summary>
        /// <param name="a_File">File to close.</param>
        /// <param name="a_Properties">Properties to set before close.</param>
        public void Close(string a_File, Dictionary<string, string> a_Properties)
        {
            ArrayList l_DocList = new ArrayList();
            if (this.m_Collection == null)
                return;

            try
            {
                if (a_Properties != null)
                {
                    // Merged without applying, because each matching item gets its own apply work
                    // item below.
                    SetProperties(a_File, a_Properties, false);
                }

                lock (this.m_Collection)
                {
                    // Every supervised item with exactly this name (case-sensitive) is closed, not
                    // only the first.
                    foreach (DocItem l_Item in this.m_Collection)
                    {
                        if (l_Item.Name.Equals(a_File))
                        {
                            string l_Property;
                            // Any state other than closed or do-not-close is replaced by closed. A
                            // do-not-close state is kept, so the apply below leaves the process
                            // running, yet the item is still dropped from supervision.
                            if (l_Item.Properties.TryGetValue(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, out l_Property))
                            {
                                if (!l_Property.Equals(CMCCommonDefs.RROBJ_DOCSTATE_NAME_CLOSED) &&
                                    !l_Property.Equals(CMCCommonDefs.RROBJ_DOCSTATE_NAME_DO_NOT_CLOSE))
                                {
                                    l_Item.Properties.Remove(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE);
                                }
                            }
                            if (!l_Item.Properties.TryGetValue(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, out l_Property))
                            {
                                l_Item.Properties.Add(CMCCommonDefs.RROBJ_DOCCTRL_PROP_DOCSTATE, CMCCommonDefs.RROBJ_DOCSTATE_NAME_CLOSED);
                            }

                            l_DocList.Add(l_Item);
                        }
                    }
                }

                // Matches are collected under the lock and handled here, outside the enumeration,
                // since the collection cannot change while it is being enumerated.
                foreach (DocItem l_DocItem in l_DocList)
                {
                    // Removed before the apply is queued, so the Exited event caused by the kill
                    // or close finds no item and DocumentClosed is not raised a second time. Here
                    // it is raised only while the process is still running.
                    lock (this.m_Collection)
                        this.m_Collection.Remove(l_DocItem);
                    if (this.DocumentClosed != null && l_DocItem.Process != null && !l_DocItem.Process.HasExited)
                    {
                        this.DocumentClosed(l_DocItem.Name);
                    }

                    ThreadPool.QueueUserWorkItem(new WaitCallback(ApplyProperties), l_DocItem);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Sets Properties (<a_Properties>) to a given document <a_File>.
        /// </summary>
        /// <param name="a_File">Target document.</param>
        /// <param name="a_Properties">Properties to set.</param>
        public void SetProperties(string a_File, Dictionary<string, string> a_Properties)
        {
            SetProperties(a_File, a_Properties, true);
        }

        /// <summary>
        /// Sets <a_Properties> of document <a_File> as specified by <a_Apply>.
        /// </summary>
        /// <param name="a_File">Document impacted.</param>
        /// <param name="a_Properties">Properties to set.</param>
        /// <param name="a_Apply">If true applies properties after setting.</param>
        public void SetProperties(string a_File, Dictionary<string, string> a_Properties, bool a_Apply)
        {
            if (this.m_Collection == null)
                return;
            try
            {
                lock (this.m_Collection)
                {
                    foreach (DocItem l_Item in this.m_Collection)
                    {
                        if (l_Item.Name.Equals(a_File))
                        {
                            // Each given key overwrites its value; keys not listed keep their
                            // current values.
                            foreach (KeyValuePair<string, string> pair in a_Properties)
                            {
                                if (l_Item.Properties.ContainsKey(pair.Key))
                                    l_Item.Properties.Remove(pair.Key);

                                l_Item.Properties.Add(pair.Key, pair.Value);
                            }

                            if (a_Apply)
                            {
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplyProperties), l_Item);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Removes <a_Properties> from document <a_File>.
        /// </summary>
        /// <param name="a_File">Document targeted.</param>
        /// <param name="a_Properties">Properties to remove.</param>
        public void RemoveProperties(string a_File, Dictionary<string, string> a_Properties)
        {
            if (this.m_Collection == null)
                return;

            try
            {
                lock (this.m_Collection)
                {
                    foreach (DocItem l_Item in this.m_Collection)
                    {
                        if (l_Item.Name.Equals(a_File))
                        {
                            // Only the keys matter; the values in a_Properties are ignored.
                            foreach (KeyValuePair<string, string> pair in a_Properties)
                            {
                                if (l_Item.Properties.ContainsKey(pair.Key))
                                    l_Item.Properties.Remove(pair.Key);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Process exited.
        /// Invokes event DocumentClosed and removes Document from supervision list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProcessExited(object sender, EventArgs e)
        {
            ArrayList l_DocList;
            // sender is the exited Process, whether raised by Exited or passed directly from
            // ApplyProperties.
            Process l_Process = (Process)sender;

            l_DocList = new ArrayList();
            try
            {
                lock (this.m_Collection)
                {
                    foreach (DocItem l_Item in this.m_Collection)
                    {
                        if (l_Item.Process != null && l_Item.Process.Equals(l_Process))
                        {
                            // DocumentClosed runs while the lock is held and the collection is
                            // being enumerated. A handler that opens or closes documents on
                            // another thread blocks until the lock is released. On this thread it
                            // ends the loop with an exception that is only traced.
                            if (this.DocumentClosed != null)
                            {
                                this.DocumentClosed(l_Item.Name);
                            }

                            l_DocList.Add(l_Item);
                        }
                    }

                    // Closed documents
                    foreach (DocItem l_OldItem in l_DocList)
                    {
                        // Removed after the loop, since removing during enumeration invalidates
                        // the enumerator.
                        this.m_Collection.Remove(l_OldItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
    }
}
