/*
 * Data contracts for batch requests. A Batch carries a list of BatchOperation entries, and each
 * entry names an HTTP method, a path, optional parameters and a text body. BatchBody describes a
 * member-style payload with an email, a status, merge fields and interests. BatchStatus has
 * Batch's progress fields without the operations, and MailChimpError holds an error reply. Members
 * map to snake_case JSON keys and are left out when they hold their default value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    #region Batch

    /// <summary>
    /// The counters and timestamps default to 0 and null, so a batch that sets only Operations
    /// writes just that key.
    /// </summary>
    [DataContract]
    public class Batch
    {
        #region constructor

        public Batch()
        {
            // The list starts non-null so callers can Add straight away; an empty list is not a
            // default value, so it is still written as an empty array.
            Operations = new List<BatchOperation>();
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields
        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "total_operations")]
        public int TotalOperations { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "finished_operations")]
        public int FinishedOperations { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "errored_operations")]
        public int ErroredOperations { get; set; }

        /// <summary>
        /// Timestamps are kept as raw strings and are not parsed here, so callers have to convert
        /// them.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "submitted_at")]
        public string SubmittedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "completed_at")]
        public string CompletedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "response_body_url")]
        public string ResponseBodyUrl { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "operations")]
        public List<BatchOperation> Operations { get; set; }

        #endregion Properties

    }

    /// <summary>
    /// Method and Path name the call, and every member is omitted when null.
    /// </summary>
    [DataContract]
    public class BatchOperation
    {
        #region constructor

        public BatchOperation()
        {
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "method")]
        public string Method { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Typed as object, so whatever is assigned is written under params according to its
        /// runtime type.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "params")]
        public object Parameters { get; set; }

        /// <summary>
        /// Body is a string, so a structured payload such as a BatchBody has to be serialized to
        /// text before it is assigned here.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "body")]
        public string Body { get; set; }

        #endregion Properties

    }

    /// <summary>
    /// Null dictionaries are omitted, so a body with only EmailAddress and Status set writes just
    /// those two keys.
    /// </summary>
    [DataContract]
    public class BatchBody
    {
        #region constructor

        public BatchBody()
        {
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "email_address")]
        public string EmailAddress { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "merge_fields")]
        public Dictionary<string, string> MergeFields { get; set; }

        /// <summary>
        /// A false entry is still written: EmitDefaultValue applies to the dictionary itself, not
        /// to its values.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "interests")]
        public Dictionary<string, bool> Interests { get; set; }

        #endregion Properties

    }

    /// <summary>
    /// Has the same progress fields as Batch without Operations.
    /// </summary>
    [DataContract]
    public class BatchStatus
    {
        #region constructor

        public BatchStatus()
        {
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "total_operations")]
        public int TotalOperations { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "finished_operations")]
        public int FinishedOperations { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "errored_operations")]
        public int ErroredOperations { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "submitted_at")]
        public string SubmittedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "completed_at")]
        public string CompletedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "response_body_url")]
        public string ResponseBodyUrl { get; set; }

        #endregion Properties

    }

    [DataContract]
    public class MailChimpError
    {

        #region constructor

        public MailChimpError()
        {
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Numeric status; a value of 0 counts as default and is left out when serializing.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "status")]
        public int Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "detail")]
        public string Detail { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "instance")]
        public string Instance { get; set; }

        #endregion Properties

    }
    #endregion Batch
}
