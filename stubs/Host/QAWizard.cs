// Stand-in for the host platform's form runtime (the host cannot be had here): the session that
// one filling-in of a form runs in, its questions and its messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Intelledox.Model;

namespace Intelledox.QAWizard
{
    public class WizardSession
    {
        public Dictionary<string, object> SessionPropertyBag { get; } = new Dictionary<string, object>();
        public List<DocumentTemplate> Documents { get; } = new List<DocumentTemplate>();
        public List<Question> Questions { get; } = new List<Question>();
        public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>();
        public List<Message> Messages { get; } = new List<Message>();

        public void AddMessage(Message message)
        {
            Messages.Add(message);
        }

        public string WizardToString(AnswerFileFormat format)
        {
            return new XElement("AnswerFile", Answers.Select(a => new XElement("Answer", new XAttribute("name", a.Key), a.Value))).ToString(SaveOptions.DisableFormatting);
        }
    }

    public enum AnswerFileFormat
    {
        Xml
    }

    /// <summary>
    /// A document template of the form, which generates documents during the session.
    /// </summary>
    public class DocumentTemplate
    {
        public DocumentTemplateModel DocumentTemplateModel { get; set; }
    }

    public class Question
    {
        public QuestionModel QuestionModel { get; set; }
    }

    public class ContentLibraryQuestion : Question
    {
        public Guid ContentItemGuid { get; set; }
    }

    public class Message
    {
        public string Text { get; }
        public MessageLevel Level { get; }

        public Message(string text, MessageLevel level)
        {
            Text = text;
            Level = level;
        }
    }

    public enum MessageLevel
    {
        Info,
        Warning,
        Error
    }
}

namespace Intelledox.QAWizard.Design
{
    public enum ActionResultType
    {
        Unknown,
        Failure,
        Success,
        OK,
        Error,
        Continue,
        FinishedSuccessfully,
        FinishedUnsuccessfully
    }
}
