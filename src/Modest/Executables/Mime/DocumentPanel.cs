/*
 * Panel holding a text document and the files it came from, which survives serialization by saving
 * each part's text and changed flag instead of the document object. The serialization constructor
 * only stores those values in a DeserializationInfo. OnDeserialization must then rebuild the
 * document through the input formalism component named by the saved Guid, and until it does
 * Document is null. For each part, a file on disk written after the saved load time replaces the
 * saved text and clears its changed flag; otherwise the saved text is used. GetState and
 * UpdateState throw, so the panel's content is carried by GetObjectData.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
    [Serializable]
    internal sealed class DocumentPanel : UIPanel
    {
        /// <summary>
        /// Null right after the serialization constructor until OnDeserialization loads it; the
        /// public constructor requires it to be non-null.
        /// </summary>
        private ITextDocument document;
        private string[] fileNames;
        /// <summary>
        /// Compared with each file's last write time on restore; a file modified later than this is
        /// reloaded from disk.
        /// </summary>
        private DateTime loadTimeUtc;
        /// <summary>
        /// Set only by the serialization constructor and cleared at the end of OnDeserialization,
        /// whether loading succeeded or not.
        /// </summary>
        private DeserializationInfo deserializationInfo;

        public DocumentPanel(ITextDocument document, string[] fileNames, DateTime loadTimeUtc)
        {
            if(document == null) { throw new ArgumentNullException("document"); }
            if(fileNames == null) { throw new ArgumentNullException("fileNames"); }

            this.document = document;
            this.fileNames = fileNames;
            this.loadTimeUtc = loadTimeUtc;
        }

        public DocumentPanel(SerializationInfo information, StreamingContext context) :
            base(information, context)
        {
            this.fileNames = (string[])information.GetValue("fileNames", typeof(string[]));
            this.loadTimeUtc = information.GetDateTime("loadTimeUtc");
            Guid inputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
            bool[] partsIsChanged = (bool[])information.GetValue("partsIsChanged", typeof(bool[]));
            string[] partsText = (string[])information.GetValue("partsText", typeof(string[]));
            this.deserializationInfo = new DeserializationInfo(inputFormalism, partsIsChanged, partsText);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("fileNames", this.fileNames);
            info.AddValue("loadTimeUtc", this.loadTimeUtc);
            info.AddValue("inputFormalism", this.document.InputFormalism);
            // Flags and texts are written as parallel arrays in the document's part order, and
            // OnDeserialization pairs them with fileNames by that same index.
            info.AddValue("partsIsChanged", this.document.Parts.Select(part => part.IsChanged).ToArray());
            info.AddValue("partsText", this.document.Parts.Select(part => part.Text).ToArray());
        }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            Stream[] inputs = new Stream[this.deserializationInfo.PartsText.Length];
            try
            {
                for(int i = 0; i < this.deserializationInfo.PartsText.Length; i++)
                {
                    // Any failure while checking or opening the file falls through to the saved
                    // text instead of aborting the restore.
                    try
                    {
                        FileInfo file = new FileInfo(this.fileNames[i]);
                        if(file.Exists && file.LastWriteTimeUtc > this.loadTimeUtc)
                        {
                            // The disk version wins, so the part's saved edits are dropped and it
                            // is treated as unchanged.
                            inputs[i] = File.Open(this.fileNames[i], FileMode.Open, FileAccess.Read, FileShare.Read);
                            this.deserializationInfo.PartsIsChanged[i] = false;
                            continue;
                        }
                    }
                    catch
                    {
                    }
                    // A changed part gets one extra space before loading, which the loop after
                    // loading strips again through the Text setter; for saved text "abc" the
                    // stream holds "abc " and the part ends as "abc".
                    string text = this.deserializationInfo.PartsText[i] + (this.deserializationInfo.PartsIsChanged[i] ? " " : string.Empty);
                    inputs[i] = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
                }

                ITextInputFormalism inputFormalism = (ITextInputFormalism)Components.Instance.GetRequired(this.deserializationInfo.InputFormalism);
                InlineErrorHandler errorHandler = new InlineErrorHandler();
                this.document = inputFormalism.LoadDocument(inputs, this.fileNames, new OperationState(default(CancellationToken), 500), errorHandler);
                // Any error-severity report from loading aborts the restore with the collected
                // message, and the streams are still disposed by the finally block.
                if(errorHandler.HasError) { throw new Exception(errorHandler.Message); }
                var parts = this.document.Parts.GetEnumerator();
                // Parts are matched to PartsIsChanged by position, so the loaded document must
                // yield its parts in the saved order and no more of them than there are saved
                // flags.
                for(int i = 0; parts.MoveNext(); i++)
                {
                    if(this.deserializationInfo.PartsIsChanged[i])
                    {
                        parts.Current.Text = parts.Current.Text.Substring(0, parts.Current.Text.Length - 1);
                    }
                }
            }
            finally
            {
                // Streams from both sources are disposed here; entries left null because an
                // earlier step threw are skipped.
                if(inputs != null) { foreach(Stream stream in inputs) { if(stream != null) { stream.Dispose(); } } }
                this.deserializationInfo = null;
            }
        }

        public override object GetState()
        {
            base.GetState();
            throw new InvalidOperationException();
        }

        public override void UpdateState(object state)
        {
            throw new InvalidOperationException();
        }

        public override string Type
        {
            get { return "TextDocument"; }
        }

        public ITextDocument Document
        {
            get { return this.document; }
        }

        public string[] FileNames
        {
            get { return this.fileNames; }
            set { this.fileNames = value; }
        }

        public DateTime LoadTimeUtc
        {
            get { return this.loadTimeUtc; }
            set { this.loadTimeUtc = value; }
        }

        /// <summary>
        /// Holds the serialized values between the serialization constructor and OnDeserialization;
        /// it rejects an empty formalism Guid and null arrays, and its PartsIsChanged elements are
        /// overwritten during restore when a part is reloaded from disk.
        /// </summary>
        private class DeserializationInfo
        {
            public DeserializationInfo(Guid inputFormalism, bool[] partsIsChanged, string[] partsText)
            {
                if(inputFormalism == Guid.Empty) { throw new ArgumentException(); }
                if(partsIsChanged == null) { throw new ArgumentNullException("partsIsChanged"); }
                if(partsText == null) { throw new ArgumentNullException("partsText"); }

                this.InputFormalism = inputFormalism;
                this.PartsIsChanged = partsIsChanged;
                this.PartsText = partsText;
            }

            public Guid InputFormalism
            {
                get;
                private set;
            }

            public bool[] PartsIsChanged
            {
                get;
                private set;
            }

            public string[] PartsText
            {
                get;
                private set;
            }
        }
    }
}
