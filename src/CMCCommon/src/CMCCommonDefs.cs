namespace CMCCommon
{
    /// <summary>
    /// Names and values of the document properties that callers pass.
    /// </summary>
    public class CMCCommonDefs
    {
        /** Property key: state of the document. */
        public const string RROBJ_DOCCTRL_PROP_DOCSTATE = "DocState";
        /** Property key: how the document is closed. */
        public const string RROBJ_DOCCTRL_PROP_EXITTYPE = "ExitType";
        /** Document state: to be opened. */
        public const string RROBJ_DOCSTATE_NAME_OPENED = "Opened";
        /** Document state: to be closed. */
        public const string RROBJ_DOCSTATE_NAME_CLOSED = "Closed";
        /** Document state: left open on close. */
        public const string RROBJ_DOCSTATE_NAME_DO_NOT_CLOSE = "DoNotClose";
        /** Exit type: the process is killed. */
        public const string RROBJ_DOCEXITTYPE_NAME_NOSAVE = "NoSave";
        /** Exit type: the main window is closed. */
        public const string RROBJ_DOCEXITTYPE_NAME_ALLOWSAVE = "AllowSave";
        /** Exit type: the process is killed and the file deleted. */
        public const string RROBJ_DOCEXITTYPE_NAME_DELETE = "Delete";
    }
}
