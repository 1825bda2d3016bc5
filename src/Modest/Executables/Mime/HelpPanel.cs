/*
 * Help panel that keeps one address string and carries it both through binary serialization under
 * the key "url" and through the dynamic state object of GetState and UpdateState.
 */
using System;
using System.Runtime.Serialization;

namespace Modest.Executables.Mime
{
    [Serializable]
    internal sealed class HelpPanel : UIPanel
    {
        /// <summary>
        /// Default used by the parameterless constructor; the serialization constructor and
        /// UpdateState overwrite it.
        /// </summary>
        private string url = "http://www.help-site.example/Docs.aspx";

        public HelpPanel()
        {
        }

        public HelpPanel(SerializationInfo information, StreamingContext context) :
            base(information, context)
        {
            this.url = information.GetString("url");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("url", this.url);
        }

        public override object GetState()
        {
            // The object returned by the base must allow a url member to be set at runtime, or the
            // dynamic assignment throws.
            dynamic state = base.GetState();
            state.url = this.url;
            return state;
        }

        public override void UpdateState(object state)
        {
            this.url = ((dynamic)state).url;
        }

        public override string Type
        {
            get { return "Help"; }
        }

        public string Url
        {
            get { return this.url; }
            set { this.url = value; }
        }
    }
}
