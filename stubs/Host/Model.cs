// Stand-in for the host platform's model types (the host cannot be had here): documents,
// questions, users, business units and data services as the host stores them.
using System;

namespace Intelledox.Model
{
    public class Document
    {
        public string DisplayName { get; set; }
        public string Extension { get; set; }
        public Guid ProjectDocumentGuid { get; set; }
        public Guid DocumentId { get; set; }
        public byte[] Content { get; set; }
    }

    public class DocumentTemplateModel
    {
        public Guid DocumentGuid { get; set; }
    }

    public class ActionModel
    {
        public string Name { get; set; }
    }

    public class QuestionModel
    {
        public QuestionType.QuestionTypeEnum QuestionTypeID { get; set; }
        public QuestionDisplayType DisplayType { get; set; }
    }

    public static class QuestionType
    {
        public enum QuestionTypeEnum
        {
            Text,
            File
        }
    }

    public enum QuestionDisplayType
    {
        Default,
        Document,
        Image,
        File
    }

    public class User
    {
        public Guid UserGuid { get; set; }
        public string Username { get; set; }
    }

    public class BusinessUnit
    {
        public Guid BusinessUnitGuid { get; set; }
        public byte[] TenantKey { get; set; }
    }

    public class DataService
    {
        public Guid DataServiceGuid { get; set; }
        public Guid BusinessUnitGuid { get; set; }
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
