/*
 * Holds the settings for one CRM entity operation as a bag of mutable properties: connection
 * string, entity name and id, attribute maps, and flags for attachments, debugging, impersonation,
 * duplicate handling and transactions. Only the operation is set by the constructor; every other
 * property keeps its type default (null, false or Guid.Empty) until assigned.
 */
using System;
using System.Collections.Generic;
using Intelledox.QAWizard;

namespace Dynamics365Extension
{
    internal class CrmEntitySettings
    {
        public string ConnectionString { get; set; }
        public string EntityName { get; set; }
        public string EntityIdName { get; set; }
        public Dictionary<string, string> EntityAttributes { get; set; }
        public bool AttachDocuments { get; set; }
        public Dictionary<string, string> AttachmentAttributes { get; set; }
        public bool DebugMode { get; set; }
        public bool ForceImpersonate { get; set; }
        public string ImpersonateUsername { get; set; }
        public bool SuppressDuplicateDetection { get; set; }
        public bool UpdateDuplicate { get; set; }
        public bool TransactionMode { get; set; }
        public Guid EntityId { get; set; }
        public CrmEntityOperations Operation { get; set; }
        public CrmEntitySettings(CrmEntityOperations operation)
        {
            Operation = operation;
        }
    }
}
