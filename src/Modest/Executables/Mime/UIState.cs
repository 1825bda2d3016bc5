/*
 * Serializable snapshot of the UI: the panel array, the Guid of the active panel and a cutoff
 * count, stored under fixed keys that the serialization constructor reads back. Each panel in the
 * array is written through its own GetObjectData, as DocumentPanel and HelpPanel define.
 */
using System;
using System.Runtime.Serialization;

namespace Modest.Executables.Mime
{
    [Serializable]
    internal sealed class UIState : ISerializable
    {
        private readonly UIPanel[] panels;
        private readonly Guid activePanel;
        private readonly int panelCutoffCount;

        /// <summary>
        /// Only panels is checked; any Guid, including the empty one, and any count are accepted as
        /// given.
        /// </summary>
        public UIState(UIPanel[] panels, Guid activePanel, int panelCutoffCount)
        {
            if(panels == null) { throw new ArgumentNullException("panels"); }

            this.panels = panels;
            this.activePanel = activePanel;
            this.panelCutoffCount = panelCutoffCount;
        }

        public UIState(SerializationInfo information, StreamingContext context)
        {
            // The key names here must match those in GetObjectData; the values are taken from the
            // stream without checks.
            this.panels = (UIPanel[])information.GetValue("panels", typeof(UIPanel[]));
            this.activePanel = (Guid)information.GetValue("activePanel", typeof(Guid));
            this.panelCutoffCount = information.GetInt32("panelCutoffCount");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("panels", this.panels);
            info.AddValue("activePanel", this.activePanel);
            info.AddValue("panelCutoffCount", this.panelCutoffCount);
        }

        public UIPanel[] Panels
        {
            get { return this.panels; }
        }

        public Guid ActivePanel
        {
            get { return this.activePanel; }
        }

        public int PanelCutoffCount
        {
            get { return this.panelCutoffCount; }
        }
    }
}
