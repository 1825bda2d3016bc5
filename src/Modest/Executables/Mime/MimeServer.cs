/*
 * Hosts one browser client over a WebSocket. When the client connects, it pushes embedded UI text
 * resources to it, then routes the client's "ajax" JSON requests to Mime.Instance and sends back
 * the non-null results. HandleClient accepts only the first client and disposes any other. Text
 * messages pass through TextMessageReceived into HandleAjax, which switches on the request's url.
 * Shutdown runs through OnClosed, either on an "onClosed.ajax" request or 2.5 seconds after a
 * disconnect with no reconnect. OnClosed signals exitEvent, which WaitForExit blocks on. lockObj
 * guards the client field, which the connect handler, the disconnect handler and the delayed
 * shutdown thread all share.
 */
using Modest.Serialization;
using Modest.WebSocket;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Modest.Executables.Mime
{
	internal class MimeServer
	{
                #region Private Fields

                /// <summary>
                /// The one accepted connection. It is null until HandleClient runs and is reset to
                /// null on disconnect, so a later connection can take its place.
                /// </summary>
                private WebSocketClient client;
		/// <summary>
		/// Set by OnClosed so that a disconnect after shutdown does not schedule another delayed
		/// OnClosed.
		/// </summary>
		private bool isExited;
                private readonly object lockObj = new object();
                /// <summary>
                /// A manual-reset event stays signaled once set, so every WaitForExit call after
                /// shutdown returns true at once.
                /// </summary>
                private readonly ManualResetEvent exitEvent = new ManualResetEvent(false);

                #endregion

                #region Construction

                public MimeServer()
                {
                }

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns true if shutdown was signaled within the timeout and false if the timeout ran
		/// out first. The default waits forever.
		/// </summary>
		public bool WaitForExit(int timeout = Timeout.Infinite)
		{
			return exitEvent.WaitOne(timeout);
                }

		public void HandleClient(WebSocketClient client)
		{
			bool alreadyConnected = false;
			// Checking and assigning under the lock keeps two concurrent connections from both
			// becoming the active client.
			lock (lockObj)
			{
				if (this.client == null)
					this.client = client;
				else
					alreadyConnected = true;
			}
			// A second connection is dropped while the first is still held. Its handlers are never
			// attached and no resources are sent to it.
			if (alreadyConnected)
			{
				client.Dispose();
				return;
			}

                        // Handlers are attached before any resource is sent, so requests arriving
                        // during the resource burst are already handled.
                        client.Disconnected += ClientDisconnected;
			client.BinaryMessageReceived += BinaryMessageReceived;
                        client.TextMessageReceived += TextMessageReceived;

                        // Each call sends one message, and messages go out in the order of these
                        // calls. A path with no matching embedded resource is skipped with nothing
                        // sent.
                        SendTextResource(client, "/WebsocketAjax.js");
			SendTextResource(client, "/Scripts/jQuery.js");
			SendTextResource(client, "/Scripts/jQueryUI.js");
			SendTextResource(client, "/Scripts/jQuery.hotkeys.js");
			SendTextResource(client, "/Scripts/CodeMirror.js");
			SendTextResource(client, "/Scripts/CodeMirror.matchbrackets.js");
			SendTextResource(client, "/Scripts/CodeMirror.closebrackets.js");
			SendTextResource(client, "/Scripts/CodeMirror.trailingspace.js");
			SendTextResource(client, "/Scripts/knockout.js");
			SendTextResource(client, "/Scripts/knockout-sortable.js");
			SendTextResource(client, "/Scripts/knockout-codemirror.js");
			SendTextResource(client, "/Scripts/underscore.js");
			SendTextResource(client, "/Script.js");
                        SendTextResource(client, "/Style.css");
                        SendTextResource(client, "/Mime.html");
                        SendTextResource(client, "/Scripts/CodeMirror.css");
			SendTextResource(client, "/Components/Toolbar.html");
			SendTextResource(client, "/Components/Toolbar.js");
			SendTextResource(client, "/Components/Panel.js");
			// The third argument passes a target element id to the client. The parent type stays
			// at its default of "div".
			SendTextResource(client, "/Components/AnalysisPanel.html", "mainContentDiv");
			SendTextResource(client, "/Components/AnalysisPanel.js");
			SendTextResource(client, "/Components/ResultsPanel.html", "mainContentDiv");
			SendTextResource(client, "/Components/ResultsPanel.js");
			SendTextResource(client, "/Components/TextDocument.js");
			SendTextResource(client, "/Components/TextDocumentPanel.js");
			SendTextResource(client, "/Components/TextDocumentPart.js");
			SendTextResource(client, "/Components/HelpPanel.js");
			SendTextResource(client, "/Components/Dialog.js");
			SendTextResource(client, "/Components/ParametersDialog.js");
			SendTextResource(client, "/Components/MessageDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/MessageDialog.js");
			SendTextResource(client, "/Components/NewDocumentDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/NewDocumentDialog.js");
			SendTextResource(client, "/Components/OpenDocumentDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/OpenDocumentDialog.js");
			SendTextResource(client, "/Components/SaveDocumentAsDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/SaveDocumentAsDialog.js");
			SendTextResource(client, "/Components/OptionsDialog.html", "dialogWindowContents");
			// The same two parameter-table resources are sent again below with other element ids.
			// The client therefore gets one copy for each target, with "colgroup" and "tbody" as
			// parent types.
			SendTextResource(client, "/Components/ParametersTableColumns.html", "optionsTableColumns", "colgroup");
			SendTextResource(client, "/Components/ParametersTableBody.html", "optionsTableBody", "tbody");
			SendTextResource(client, "/Components/OptionsDialog.js");
			SendTextResource(client, "/Components/AboutDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/AboutDialog.js");
			SendTextResource(client, "/Components/ComponentParametersDialog.html", "dialogWindowContents");
			SendTextResource(client, "/Components/ParametersTableColumns.html", "componentParametersTableColumns", "colgroup");
			SendTextResource(client, "/Components/ParametersTableBody.html", "componentParametersTableBody", "tbody");
			SendTextResource(client, "/Components/ComponentParametersDialog.js");
			SendTextResource(client, "/Mime.js");
		}

                public void Close()
                {
                }

                #endregion

                #region Private Methods

                /// <summary>
                /// Builds the manifest resource name by swapping slashes for dots. For example,
                /// "/Components/Toolbar.html" becomes
                /// "Modest.Executables.Mime.Components.Toolbar.html".
                /// </summary>
                private void SendTextResource(WebSocketClient client, string file, string parentElementId = null, string parentType = "div")
		{
			string text;
			using (Stream textStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Modest.Executables.Mime" + file.Replace('/', '.')))
			{
				// A missing resource yields a null stream. The method then returns quietly instead
				// of sending an empty resource.
				if (textStream == null)
					return;

				using (StreamReader reader = new StreamReader(textStream, Encoding.UTF8))
					text = reader.ReadToEnd();
			}

			string textType;
			// ".less.css" must be tested before ".css", because a name like "Theme.less.css" also
			// ends in ".css". Every other extension, .html included, falls through to text/html.
			if (file.EndsWith(".js"))
				textType = "text/javascript";
			else if (file.EndsWith(".less.css"))
				textType = "text/less";
			else if (file.EndsWith(".css"))
				textType = "text/css";
			else
				textType = "text/html";

			// The reply carries the command name, the content type, the full text and the target
			// element. parentElementId is null when the caller gave none.
			client.SendMessage(JsonSerializer.Serialize(new { cmd = "load-text-resource", contentType = textType, text, parentElementId, parentType }), 0);
		}

		/// <summary>
		/// Messages without a "cmd" field are ignored. Any cmd other than "ajax" throws
		/// NotImplementedException inside the event handler.
		/// </summary>
		private void TextMessageReceived(object source, TextMessageEventArgs e)
		{
			JsonDeserializer deserializer = JsonDeserializer.GetDeserializerFor(e.Message);

			if (!deserializer.HasValue("cmd"))
				return;

			string cmd = deserializer.GetString("cmd");
			if (cmd == "ajax")
			{
				HandleAjax(e.Client, e.Message);
				return;
			}
			else
				throw new NotImplementedException();
		}

		private void HandleAjax(WebSocketClient client, string message)
		{
			// The message is parsed again here. After "url" is read, the deserializer is narrowed
			// to the "data" object if there is one, so all later argument reads come from it.
			// Without "data", they read from the top-level message.
			JsonDeserializer deserializer = JsonDeserializer.GetDeserializerFor(message);

			dynamic result = null;

			string url = deserializer.GetString("url");
			if (deserializer.HasValue("data"))
				deserializer = deserializer.GetDeserializer("data");

			switch (url)
			{
				#region Settings

				case "getGeneralSettings.ajax":
					result = Mime.Instance.GetGeneralSettings();
					break;
				case "setGeneralSettings.json.ajax":
					// Urls ending in ".json.ajax" carry their payload as a JSON string inside
					// data. That string is deserialized a second time into an object array before
					// it is passed on.
					result = Mime.Instance.SetGeneralSettings((object[])JsonDeserializer.Deserialize(deserializer.GetString("settings")));
					break;
				case "getToolchainSettings.ajax":
					result = Mime.Instance.GetToolchainSettings();
					break;
				case "setComponentSettings.json.ajax":
					result = Mime.Instance.SetComponentSettings((Guid)deserializer.GetValue("componentId", typeof(Guid)), (object[])JsonDeserializer.Deserialize(deserializer.GetString("settings")));
					break;
				case "validateComponentSettings.json.ajax":
					result = Mime.Instance.ValidateComponentSettings((Guid)deserializer.GetValue("componentId", typeof(Guid)), (object[])JsonDeserializer.Deserialize(deserializer.GetString("settings")));
					break;
				case "validateComponentParameters.json.ajax":
					result = Mime.Instance.ValidateComponentParameters((Guid)deserializer.GetValue("componentId", typeof(Guid)), (object[])JsonDeserializer.Deserialize(deserializer.GetString("parameters")));
					break;

					#endregion

					#region Status Information

					case "getTextInputFormalisms.ajax":
					result = Mime.Instance.GetTextInputFormalisms();
					break;
				case "getAnalysisToolchains.ajax":
					result = Mime.Instance.GetAnalysisToolchains();
					break;
				case "getUIState.ajax":
					result = Mime.Instance.GetUIState();
					break;
				case "getSyntaxHighlightingMode.ajax":
					// Guid fields are read through GetValue with an explicit type and cast.
					// Integer fields use GetInt32.
					result = Mime.Instance.GetSyntaxHighlightingMode((Guid)deserializer.GetValue("inputFormalismId", typeof(Guid)), deserializer.GetInt32("partIndex"));
					break;

					#endregion

					#region UI State

					case "setActivePanel.ajax":
					result = Mime.Instance.SetActivePanel((Guid)deserializer.GetValue("panelId", typeof(Guid)));
					break;
				case "closePanel.ajax":
					result = Mime.Instance.ClosePanel((Guid)deserializer.GetValue("panelId", typeof(Guid)));
					break;
				case "movePanel.ajax":
					result = Mime.Instance.MovePanel((Guid)deserializer.GetValue("panelId", typeof(Guid)), deserializer.GetInt32("oldIndex"),	deserializer.GetInt32("newIndex"));
					break;
				case "setPanelCutoffCount.ajax":
					result = Mime.Instance.SetPanelCutoffCount(deserializer.GetInt32("panelCutoffCount"));
					break;
				case "showHelp.ajax":
					result = Mime.Instance.ShowHelp();
					break;
				case "getToolsetVersion.ajax":
					result = Mime.Instance.GetToolsetVersion();
					break;

					#endregion

					#region Document Management

					case "getFileText.ajax":
					result = Mime.Instance.GetFileText(deserializer.GetString("fileName"));
					break;
				case "createNewDocument.ajax":
					result = Mime.Instance.CreateNewDocument(deserializer.GetString("inputFormalismId"));
					break;
				case "openDocument.ajax":
					// The file list arrives as a string array, which is passed through to Mime as
					// it is.
					result = Mime.Instance.OpenDocument(deserializer.GetString("inputFormalismId"), (string[])deserializer.GetValue("fileNames", typeof(string[])));
					break;
				case "getDocumentFileNames.ajax":
					result = Mime.Instance.GetDocumentFileNames((Guid)deserializer.GetValue("documentId", typeof(Guid)));
					break;
				case "setDocumentPartText.ajax":
					result = Mime.Instance.SetDocumentPartText((Guid)deserializer.GetValue("documentId", typeof(Guid)), deserializer.GetInt32("partIndex"), deserializer.GetString("text"));
					break;
				case "saveDocument.ajax":
					result = Mime.Instance.SaveDocument((Guid)deserializer.GetValue("documentId", typeof(Guid)));
					break;
				case "saveDocumentAs.ajax":
					result = Mime.Instance.SaveDocumentAs((Guid)deserializer.GetValue("documentId", typeof(Guid)), (string[])deserializer.GetValue("fileNames", typeof(string[])));
					break;
				case "checkFileName.ajax":
					result = Mime.Instance.CheckFileName(deserializer.GetString("fileName"));
					break;

					#endregion

					#region Analysis Panel

					case "createAnalysisPanel.ajax":
					result = Mime.Instance.CreateAnalysisPanel((Guid)deserializer.GetValue("documentId", typeof(Guid)));
					break;
				case "updatePanelState.json.ajax":
					// The panel state is deserialized without a cast and passed to Mime as
					// whatever object the nested JSON produces.
					result = Mime.Instance.UpdatePanelState(JsonDeserializer.Deserialize(deserializer.GetString("panelState")));
					break;
				case "updatePanelStateRefresh.json.ajax":
					result = Mime.Instance.UpdatePanelStateRefresh(JsonDeserializer.Deserialize(deserializer.GetString("panelState")));
					break;

					#endregion

					#region Analysis

					case "startAnalysis.ajax":
					result = Mime.Instance.StartAnalysis((Guid)deserializer.GetValue("panelId", typeof(Guid)));
					break;
				case "stopAnalysis.ajax":
					result = Mime.Instance.StopAnalysis((Guid)deserializer.GetValue("panelId", typeof(Guid)));
					break;
				case "getAnalysisStatus.ajax":
					// The client's timeout value is forwarded unchanged to
					// Mime.Instance.GetAnalysisStatus.
					result = Mime.Instance.GetAnalysisStatus((Guid)deserializer.GetValue("panelId", typeof(Guid)), deserializer.GetInt32("timeout"));
					break;

					#endregion

					#region Results Panel

					case "createResultsPanel.ajax":
					result = Mime.Instance.CreateResultsPanel((Guid)deserializer.GetValue("analysisPanelId", typeof(Guid)));
					break;

					#endregion

					#region Misc

					// This leaves result null, so no reply is sent. The client is disposed inside
					// OnClosed anyway.
					case "onClosed.ajax":
					OnClosed();
					break;

					#endregion

					// An unknown url throws instead of being answered.
					default:
					throw new NotImplementedException();
			}
			// A null result means no reply at all. This applies to onClosed and to any Mime call
			// that returns null.
			if(result != null)
				client.SendMessage(JsonSerializer.Serialize(new { cmd = "ajax", url, data = result }), 0);
		}

		/// <summary>
		/// Tells Mime to close, disposes the current client if any, then releases WaitForExit
		/// callers. It runs either on the message-handling thread or on the delayed thread inside
		/// ClientDisconnected.
		/// </summary>
		private void OnClosed()
		{
			Mime.Instance.OnClosed();
			if(client != null)
				client.Dispose();
                        exitEvent.Set();
			isExited = true;
		}

		/// <summary>
		/// Binary messages are received and ignored.
		/// </summary>
		private void BinaryMessageReceived(object source, BinaryMessageEventArgs e)
		{
		}
		
		/// <summary>
		/// Releases the client and, unless shutdown already happened, starts a thread that waits
		/// 2500 ms. That thread calls OnClosed only if the client field is still null. A client
		/// that reconnects within 2.5 seconds is accepted by HandleClient and keeps the server
		/// running.
		/// </summary>
		private void ClientDisconnected(object source, WebSocketClientEventArgs e)
		{
			lock (lockObj)
			{
				// The null check makes a repeated disconnect event, or one arriving after the
				// field was cleared, do nothing.
				if (client != null)
				{
					client.Dispose();
					client = null;
					if (!isExited)
					{
						new Thread(() =>
						{
							Thread.Sleep(2500);
							// Retaking the lock orders this check against HandleClient, so a
							// reconnect cannot slip in between the test and OnClosed.
							lock (lockObj)
							{
								if (client == null)
									OnClosed();
							}
						}).Start();
					}
				}
			}
		}

		#endregion
	}
}
