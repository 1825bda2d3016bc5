/*
 * Acts as the single backend object behind the UI: it loads the analysis plugins, keeps the list
 * of open panels and the per-component settings and parameters, and answers each UI request with
 * an anonymous object that carries a success flag. Initialize restores state that Close wrote
 * earlier into the Default configuration as base64 binary-serialized blobs, so the two must agree
 * on keys and types. Document, analysis, results and help panels all live in one ordered panel
 * dictionary. Document calls find their panel there by id, and analysis calls cast the panel to
 * AnalysisPanel. Settings and parameters go through GetConfiguration, which fills two caches keyed
 * by component id on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Modest.Configuration;
using Modest.Modularity;
using Modest.Serialization;
using Modest.WebSocket;

namespace Modest.Executables.Mime
{
    /// <summary>
    /// Implements IErrorHandler, but its Add always throws, so document loads and saves in this
    /// class pass a fresh InlineErrorHandler instead.
    /// </summary>
    internal sealed class Mime : IErrorHandler
    {
        /// <summary>
        /// Private, so the only instance comes from Instance, and creating it runs all plugin
        /// loading and state restoring.
        /// </summary>
        private Mime()
        {
            Initialize();
        }

        /// <summary>
        /// Holds the lazily created singleton.
        /// </summary>
        private static Mime instance;

        public static Mime Instance
        {
            // Creates the instance on first access and returns the same one on every later access.
            get { return instance ?? (instance = new Mime()); }
        }

        /// <summary>
        /// Ordered by insertion and moved by MovePanel; the index order is the panel order that
        /// GetUIState and Close report.
        /// </summary>
        private readonly IndexedDictionary<Guid, UIPanel> panels = new IndexedDictionary<Guid, UIPanel>();
        /// <summary>
        /// Set on restore only if the saved id is still present; SetActivePanel may also store
        /// Guid.Empty here.
        /// </summary>
        private Guid activePanel;
        /// <summary>
        /// Only stored, restored and echoed back as "cutoff"; no code here reads it for any other
        /// purpose.
        /// </summary>
        private int panelCutoffCount;
        /// <summary>
        /// Global settings keyed by component id. For analysis engines the value becomes the
        /// engine's own EngineParameters object, so changes made here reach the engine directly.
        /// </summary>
        private Dictionary<Guid, IParameterObject> componentSettings;
        /// <summary>
        /// Per-component analysis and input parameters, filled from defaults on first request and
        /// changed only through UpdateParameters.
        /// </summary>
        private Dictionary<Guid, IParameterObject> componentParameters;

        /// <summary>
        /// Plugins must be loaded before the saved parameters are restored, because
        /// CleanupParameters and GetRequired look up the available components.
        /// </summary>
        private void Initialize()
        {
            Modularity.Components.Instance.LoadPlugin("Modest.Language.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.Automaton.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.Exploration.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.ModelChecking.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.Simulation.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
            Modularity.Components.Instance.LoadPlugin("Modest.Uppaal.dll");
            Modularity.Components.Instance.LoadPlugin("mcpta.exe");
            Modularity.Components.Instance.LoadPlugin("mctau.exe");
            Modularity.Components.Instance.LoadPlugin("prohver.exe");

            // Both blobs fall back to an empty string when the key is absent; RestoreParameters
            // then returns an empty dictionary for an empty byte array.
            RestoreUIState();
            RestoreParameters(Convert.FromBase64String(Configuration.Default["component-settings"] as string ?? String.Empty), out componentSettings);
            // Entries whose component is no longer available, for example because its plugin did
            // not load, are dropped before anything looks them up.
            CleanupParameters(componentSettings);
            RestoreParameters(Convert.FromBase64String(Configuration.Default["component-parameters"] as string ?? String.Empty), out componentParameters);
            CleanupParameters(componentParameters);

            // Iterates over a ToArray copy because the loop body replaces dictionary values, and a
            // live enumeration would throw once the dictionary changes.
            foreach (var kvp in componentSettings.ToArray())
            {
                var analysisEngine = Modularity.Components.Instance.GetRequired(kvp.Key) as IAnalysisEngine;
                if (analysisEngine != null)
                {
                    // Copies the saved values into the engine's live parameter object and stores
                    // that object in place of the deserialized one, so both point at the same
                    // instance from then on.
                    analysisEngine.EngineParameters.Load(kvp.Value);
                    componentSettings[kvp.Key] = analysisEngine.EngineParameters;
                }
            }
        }

        /// <summary>
        /// Uses Except on the key set and copies the result to an array before removing, because
        /// removing keys while enumerating the dictionary would throw.
        /// </summary>
        private void CleanupParameters(Dictionary<Guid, IParameterObject> dict)
        {
            foreach (var id in dict.Keys.Except(Modularity.Components.Instance.AvailableComponents.Select(component => component.Id)).ToArray())
            {
                dict.Remove(id);
            }
        }

        /// <summary>
        /// Any failure during deserialization is swallowed, leaving defaults; panels added before
        /// the failure stay in the dictionary.
        /// </summary>
        private void RestoreUIState()
        {
            var uiStateBytes = Convert.FromBase64String(Configuration.Default["ui-state"] as string ?? String.Empty);

            if (uiStateBytes != null && uiStateBytes.Length != 0)
            {
                try
                {
                    var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    using (var stream = new System.IO.MemoryStream(uiStateBytes))
                    {
                        // The cast requires the blob to hold a UIState, which is what Close
                        // serializes under the same key.
                        var uiState = (UIState)formatter.Deserialize(stream);

                        foreach (var panel in uiState.Panels)
                            panels.Add(panel.Id, panel);
                        // The saved active panel is kept only if a panel with that id was
                        // restored; otherwise activePanel keeps its default value.
                        if (panels.ContainsKey(uiState.ActivePanel))
                            activePanel = uiState.ActivePanel;
                        panelCutoffCount = uiState.PanelCutoffCount;
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Always assigns dict: a new empty dictionary when the input is empty, null or not a
        /// deserializable dictionary of the expected type.
        /// </summary>
        private void RestoreParameters(byte[] bytes, out Dictionary<Guid, IParameterObject> dict)
        {
            if (bytes == null || bytes.Length == 0)
            {
                dict = new Dictionary<Guid, IParameterObject>();
                return;
            }

            try
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                using (var stream = new System.IO.MemoryStream(bytes))
                {
                    dict = (Dictionary<Guid, IParameterObject>)formatter.Deserialize(stream);
                }
            }
            catch
            {
                // A corrupt or incompatible blob silently yields empty settings rather than
                // stopping startup.
                dict = new Dictionary<Guid, IParameterObject>();
            }
        }

        /// <summary>
        /// Only signals closedEvent; the state itself is persisted by Close.
        /// </summary>
        public void OnClosed()
        {
            closedEvent.Set();
        }

        /// <summary>
        /// Writes the panel list, active panel, cutoff count and both parameter caches back into
        /// the configuration under the same keys Initialize reads. Every stored object must
        /// therefore be binary-serializable, or Serialize throws and the later keys are not
        /// written.
        /// </summary>
        public void Close()
        {
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            using (var stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, new UIState(panels.Values.ToArray(), activePanel, panelCutoffCount));
                Configuration.Default["ui-state"] = Convert.ToBase64String(stream.ToArray());
            }

            using (var stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, componentSettings);
                Configuration.Default["component-settings"] = Convert.ToBase64String(stream.ToArray());
            }

            using (var stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, componentParameters);
                Configuration.Default["component-parameters"] = Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Starts unsignaled and is set by OnClosed; nothing else in this class waits on it.
        /// </summary>
        private ManualResetEvent closedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Describes each text input formalism, including its file type groups per document part.
        /// The toolchains flag is true when at least one input toolchain declares this formalism as
        /// its input.
        /// </summary>
        public dynamic GetTextInputFormalisms()
        {
            return new
            {
                success = true,
                formalisms = Modularity.Components.Instance.AvailableComponents.OfType<ITextInputFormalism>().Select(c => new
                {
                    id = c.Id,
                    name = c.Name,
                    filenames = c.FileDescriptions.ToArray(),
                    filetypes = c.FileTypes.Select(fileTypes => fileTypes.Select(fileType => new
                    {
                        name = fileType.Name,
                        extension= fileType.Extension
                    }).ToArray()).ToArray(),
                    toolchains = Modularity.Components.Instance.AvailableComponents.OfType<IInputToolchain>().Where(it => it.InputFormalism == c.Id).Any()
                }).ToArray()
            };
        }

        public dynamic GetAnalysisToolchains()
        {
            return new
            {
                success = true,
                toolchains = Modularity.Components.Instance.AvailableComponents.OfType<IAnalysisToolchain>().Select(c => new
                {
                    id = c.Id,
                    name = c.Name
                }).ToArray()
            };
        }

        /// <summary>
        /// Returns the cached object itself, not a copy, so LoadFromDynamic on the result (as
        /// SetComponentSettings does) changes the stored settings.
        /// </summary>
        public IParameterObject GetSettings(Guid componentId)
        {
            return GetConfiguration(componentId, componentSettings, true);
        }

        /// <summary>
        /// Returns a clone so callers can edit parameters without touching the cache; edits are
        /// stored only through UpdateParameters.
        /// </summary>
        public IParameterObject GetParameters(Guid componentId)
        {
            return (IParameterObject)GetConfiguration(componentId, componentParameters, false).Clone();
        }

        /// <summary>
        /// Rejects a parameter object that already reports an error, then loads its values into the
        /// cached object in place, which keeps any references to that object valid.
        /// </summary>
        public void UpdateParameters(Guid componentId, IParameterObject parameters)
        {
            if (!String.IsNullOrEmpty(parameters.Error))
                throw new ArgumentException();

            if (!componentParameters.ContainsKey(componentId))
                GetParameters(componentId);

            GetConfiguration(componentId, componentParameters, false).Load(parameters);
        }

        /// <summary>
        /// Resolves a configuration and caches it under componentId, returning the cached object on
        /// later calls. For an object implementing several interfaces, the last matching branch
        /// wins: engine over analysis toolchain over input toolchain.
        /// </summary>
        private IParameterObject GetConfiguration(Guid componentId, Dictionary<Guid, IParameterObject> dict, bool globalSettings)
        {
            IComponent component = Modularity.Components.Instance.GetRequired(componentId);

            if (dict.ContainsKey(componentId))
                return dict[componentId];

            IParameterObject configuration = null;

            var inputToolchain = component as IInputToolchain;
            if (inputToolchain != null)
                configuration = inputToolchain.GetDefaultInputParameters();

            var analysisToolchain = component as IAnalysisToolchain;
            if (analysisToolchain != null)
            {
                if (globalSettings)
                    return GetConfiguration(analysisToolchain.AnalysisEngine, dict, globalSettings);
                else
                    configuration = analysisToolchain.GetDefaultAnalysisParameters();
            }

            var analysisEngine = component as IAnalysisEngine;
            if (analysisEngine != null)
                configuration = globalSettings ? analysisEngine.EngineParameters : analysisEngine.GetDefaultAnalysisParameters();

            // A component that fits none of the three roles, or whose default method returned
            // null, has no configuration and is reported as unsupported.
            if (configuration == null)
                throw new NotSupportedException();

            dict.Add(componentId, configuration);

            return configuration;
        }

        /// <summary>
        /// Each key is the name of a Configuration member, while the value comes from the matching
        /// hyphenated configuration entry; SetGeneralSettings switches on the same nameof keys.
        /// </summary>
        public dynamic GetGeneralSettings()
        {
            return new
            {
                success = true,
                settings = new object[]
                {
                    new
                    {
                        key = nameof(Configuration.TabWidth),
                        name = "Tab width",
                        description = "Equivalent width of tabs in terms of spaces",
                        category = "Text editor",
                        type = new { name = typeof(Int32).Name },
                        value = Configuration.Default["tab-width"]
                    },
                    new
                    {
                        key = nameof(Configuration.ShowLineNumbers),
                        name = "Line numbers",
                        description = "Show line numbers in the text editor",
                        category = "Text editor",
                        type = new { name = typeof(Boolean).Name },
                        value = Configuration.Default["show-line-numbers"]
                    },
                    new
                    {
                        key = nameof(Configuration.AutoCloseBrackets),
                        name = "Close brackets",
                        description = "Automatically close brackets when typed",
                        category = "Text editor",
                        type = new { name = typeof(Boolean).Name },
                        value = Configuration.Default["auto-close-brackets"]
                    },
                    new
                    {
                        key = nameof(Configuration.ShowTrailingSpace),
                        name = "Trailing space",
                        description = "Highlight trailing whitespace in lines",
                        category = "Text editor",
                        type = new { name = typeof(Boolean).Name },
                        value = Configuration.Default["show-trailing-space"]
                    }
                }
            };
        }

        /// <summary>
        /// Applies each recognized key independently and ignores unknown keys. An invalid value is
        /// skipped via continue, which moves on to the next setting, so the valid ones in the same
        /// request are still stored.
        /// </summary>
        public dynamic SetGeneralSettings(dynamic[] settings)
        {
            var error = String.Empty;

            bool updateTrailingSpace = false;
            for (int i = 0; i < settings.Length; i += 1)
            {
                switch ((string)settings[i].key)
                {
                    case nameof(Configuration.TabWidth):
                        int newWidth = 0;

                        // A number arrives as decimal and is converted with truncation, so 4.9
                        // becomes 4; other values are treated as strings and parsed.
                        if (settings[i].value is decimal)
                        {
                            newWidth = (int)(decimal)settings[i].value;
                        }
                        else if (!Int32.TryParse((string)settings[i].value, out newWidth))
                        {
                            error += ", invalid value for tab width";
                            continue;
                        }
                        // Accepts only widths from 1 to 32; 0 or 33 add the tab width error and
                        // leave the stored width unchanged.
                        if (newWidth <= 0 || newWidth > 32)
                        {
                            error += ", invalid value for tab width";
                            continue;
                        }

                        Configuration.Default["tab-width"] = newWidth;
                        break;
                    case nameof(Configuration.ShowLineNumbers):
                        if (settings[i].value is bool)
                        {
                            Configuration.Default["show-line-numbers"] = (bool)settings[i].value;
                        }
                        else if (settings[i].value is decimal)
                        {
                            // Any nonzero number counts as true, so 2 turns line numbers on and 0
                            // turns them off.
                            Configuration.Default["show-line-numbers"] = (decimal)settings[i].value != 0;
                        }
                        else
                        {
                            bool value;
                            if (!Boolean.TryParse((string)settings[i].value, out value))
                            {
                                error += ", cannot determine whether to show line numbers";
                                continue;
                            }
                            Configuration.Default["show-line-numbers"] = value;
                        }
                        break;
                    case nameof(Configuration.AutoCloseBrackets):
                        if (settings[i].value is bool)
                        {
                            Configuration.Default["auto-close-brackets"] = (bool)settings[i].value;
                        }
                        else if (settings[i].value is decimal)
                        {
                            Configuration.Default["auto-close-brackets"] = (decimal)settings[i].value != 0;
                        }
                        else
                        {
                            bool value;
                            if (!Boolean.TryParse((string)settings[i].value, out value))
                            {
                                error += ", cannot determine whether to close brackets";
                                continue;
                            }
                            Configuration.Default["auto-close-brackets"] = value;
                        }
                        break;
                    case nameof(Configuration.ShowTrailingSpace):
                        var showTrailingSpace = false;

                        if (settings[i].value is bool)
                        {
                            showTrailingSpace = (bool)settings[i].value;
                        }
                        else if (settings[i].value is decimal)
                        {
                            showTrailingSpace = (decimal)settings[i].value != 0;
                        }
                        else
                        {
                            if (!Boolean.TryParse((string)settings[i].value, out showTrailingSpace))
                            {
                                error += ", cannot determine whether to show trailing space";
                                continue;
                            }
                        }
                        // Becomes true only when trailing space was shown and is now being hidden,
                        // e.g. stored true and new false; false to true, or an unchanged value,
                        // leaves the flag as it was.
                        updateTrailingSpace |= (bool)Configuration.Default["show-trailing-space"] && !showTrailingSpace;
                        Configuration.Default["show-trailing-space"] = showTrailingSpace;
                        break;
                }
            }

            // The returned settings are read back after all writes, so they reflect what was
            // actually stored, including values kept after a rejected input.
            var currentSettings = GetGeneralSettings();

            return new
            {
                success = String.IsNullOrEmpty(error),
                updateTrailingSpace = updateTrailingSpace,
                message = String.IsNullOrEmpty(error) ? null : error.Substring(2, 1).ToUpper() + error.Substring(3) + ".",
                settings = currentSettings.settings
            };
        }

        /// <summary>
        /// Goes through GetSettings, so listing also creates and caches defaults for every
        /// toolchain, and analysis toolchains show their engine's shared settings. Entries whose
        /// ToDynamic returns null are filtered out.
        /// </summary>
        public dynamic GetToolchainSettings()
        {
            var inputToolchains = Modularity.Components.Instance.AvailableComponents.OfType<IInputToolchain>();
            var analysisToolchains = Modularity.Components.Instance.AvailableComponents.OfType<IAnalysisToolchain>();

            return new
            {
                success = true,
                parameters = inputToolchains.Select(tc => new
                {
                    id = tc.Id,
                    title = "Input: " + tc.Name,
                    name = tc.Name,
                    settings = GetSettings(tc.Id).ToDynamic()
                })
                .Concat(analysisToolchains.Select(tc => new
                {
                    id = tc.Id,
                    title = "Analysis: " + tc.Name,
                    name = tc.Name,
                    settings = GetSettings(tc.Id).ToDynamic()
                }))
                .Where(v => v.settings != null).ToArray()
            };
        }

        /// <summary>
        /// Loads into a clone so a failed or successful check never changes the stored settings; a
        /// null error means the values were accepted.
        /// </summary>
        public dynamic ValidateComponentSettings(Guid componentId, dynamic[] settings)
        {
            var error = ((IParameterObject)GetSettings(componentId).Clone()).LoadFromDynamic(settings);

            return new { success = error == null, error = error };
        }

        /// <summary>
        /// GetParameters already returns a clone, and cloning it again keeps validation away from
        /// the cache as well.
        /// </summary>
        public dynamic ValidateComponentParameters(Guid componentId, dynamic[] parameters)
        {
            var error = ((IParameterObject)GetParameters(componentId).Clone()).LoadFromDynamic(parameters);

            return new { success = error == null, error = error };
        }

        /// <summary>
        /// Loads straight into the cached settings object, so the values are applied as they are
        /// accepted and no separate save step follows.
        /// </summary>
        public dynamic SetComponentSettings(Guid componentId, dynamic[] settings)
        {
            var error = GetSettings(componentId).LoadFromDynamic(settings);

            return new { success = error == null, error = error };
        }

        /// <summary>
        /// Requires panelId to name an AnalysisPanel; any other panel type makes the cast throw.
        /// </summary>
        public dynamic StartAnalysis(Guid panelId)
        {
            ((AnalysisPanel)panels[panelId]).Start();
            return new { success = true };
        }

        public dynamic StopAnalysis(Guid panelId)
        {
            ((AnalysisPanel)panels[panelId]).Stop();
            return new { success = true };
        }

        /// <summary>
        /// Passes the timeout through unchanged to the analysis panel, which builds the whole
        /// status response.
        /// </summary>
        public dynamic GetAnalysisStatus(Guid panelId, int timeout)
        {
            return ((AnalysisPanel)panels[panelId]).GetStatus(timeout);
        }

        public dynamic GetUIState()
        {
            return new
            {
                success = true,
                panels = panels.Values.Select(GetPanelInfo).ToArray(),
                activePanel = activePanel,
                cutoff = panelCutoffCount
            };
        }

        /// <summary>
        /// Document panels are described through ToJSON, so they carry their text; every other
        /// panel type reports its own GetState.
        /// </summary>
        private dynamic GetPanelInfo(UIPanel panel)
        {
            var documentPanel = panel as DocumentPanel;
            if (documentPanel != null)
                return ToJSON(documentPanel.Document, documentPanel.Id);
            else
                return panel.GetState();
        }

        /// <summary>
        /// Applies the update, then returns the panel's freshly built description so the UI can
        /// redraw it; a failed update is returned unchanged.
        /// </summary>
        public dynamic UpdatePanelStateRefresh(dynamic panelState)
        {
            var result = UpdatePanelState(panelState);
            if (!result.success)
                return result;

            var id = new Guid(panelState.id);
            return new
            {
                success = true,
                refresh = GetPanelInfo(panels[id])
            };
        }

        /// <summary>
        /// Rejects unknown ids and a type mismatch before changing anything, so a panel never
        /// receives state meant for another kind of panel.
        /// </summary>
        public dynamic UpdatePanelState(dynamic panelState)
        {
            var id = new Guid(panelState.id);

            if (!panels.ContainsKey(id))
                return new { success = false, error = "Invalid panel id." };

            var panel = panels[id];
            if (panel.Type != panelState.type)
                return new { success = false, error = "Inconsistent panel state." };

            panel.UpdateState(panelState);

            return new { success = true };
        }

        public dynamic SetActivePanel(Guid panelId)
        {
            // Guid.Empty is let through without a lookup; any other id must name an existing
            // panel.
            if (panelId != Guid.Empty && !panels.ContainsKey(panelId))
                return new { success = false, error = "Invalid panel id." };

            activePanel = panelId;
            return new { success = true };
        }

        /// <summary>
        /// Stores the count as given, without range checks.
        /// </summary>
        public dynamic SetPanelCutoffCount(int panelCutoffCount)
        {
            this.panelCutoffCount = panelCutoffCount;
            return new { success = true };
        }

        /// <summary>
        /// The caller's oldIndex must match the current position, so a move based on a stale panel
        /// order is refused. For three panels, newIndex 2 is accepted and 3 or -1 is refused.
        /// </summary>
        public dynamic MovePanel(Guid panelId, int oldIndex, int newIndex)
        {
            if (newIndex >= panels.Count || newIndex < 0)
                return new { success = false, error = "Invalid destination index." };

            var currentIndex = panels.IndexOf(panelId);
            if (currentIndex < 0)
                return new { success = false, error = "Invalid panel id." };

            if (currentIndex != oldIndex)
                return new { success = false, error = "Inconsistent panel position state." };

            panels.Move(panelId, newIndex);
            return new { success = true };
        }

        /// <summary>
        /// Removes the panel only from this list; any panel that refers to it by document id is
        /// left as it is.
        /// </summary>
        public dynamic ClosePanel(Guid panelId)
        {
            if (panels.Remove(panelId))
                return new { success = true };
            else
                return new { success = false, error = "Invalid panel id." };
        }

        /// <summary>
        /// Keeps at most one analysis panel per document: an existing one is reused and found tells
        /// the UI it was not newly created.
        /// </summary>
        public dynamic CreateAnalysisPanel(Guid documentId)
        {
            AnalysisPanel analysisPanel = panels.Values.OfType<AnalysisPanel>().FirstOrDefault(panel => panel.DocumentId == documentId);
            var found = analysisPanel != null;

            if (!found)
                panels.Add((analysisPanel = new AnalysisPanel(documentId)).Id, analysisPanel);

            return new { success = true, found = found, panelData = analysisPanel.GetState() };
        }

        /// <summary>
        /// Each call with available results adds a new results panel. When GetResults returns null,
        /// no panel is added and produced is false.
        /// </summary>
        public dynamic CreateResultsPanel(Guid analysisPanelId)
        {
            var analysisPanel = (AnalysisPanel)panels[analysisPanelId];
            var analysisResults = analysisPanel.GetResults();
            if (analysisResults == null)
                return new { success = true, produced = false };

            var resultsPanel = new ResultsPanel(analysisPanel.DocumentId, analysisResults);
            panels.Add(resultsPanel.Id, resultsPanel);

            return new { success = true, produced = true, panelData = resultsPanel.GetState() };
        }

        /// <summary>
        /// Keeps a single help panel, reusing the first one found.
        /// </summary>
        public dynamic ShowHelp()
        {
            HelpPanel helpPanel = panels.Values.OfType<HelpPanel>().FirstOrDefault();
            var found = helpPanel != null;

            if (!found)
                panels.Add((helpPanel = new HelpPanel()).Id, helpPanel);

            return new { success = true, found = found, panelData = helpPanel.GetState() };
        }

        /// <summary>
        /// Skip(partIndex).First() throws when partIndex is past the last syntax part. The key
        /// joins the formalism id without hyphens with the part index, e.g. part 1 gives "input-" +
        /// 32 hex digits + "-syntax-1", so each part gets its own mode.
        /// </summary>
        public dynamic GetSyntaxHighlightingMode(Guid inputFormalismId, int partIndex)
        {
            var inputFormalism = Modularity.Components.Instance[inputFormalismId] as ITextInputFormalism;

            if (inputFormalism == null)
                return new { success = false, error = "Invalid input formalism." };

            var syntax = inputFormalism.SyntaxInformation.Skip(partIndex).First();

            var modeKey = "input-" + inputFormalismId.ToString().Replace("-", String.Empty) + "-syntax-" + partIndex.ToString(CultureInfo.InvariantCulture);
            var mode = SyntaxHighlighting.GetSyntaxHighlightingMode(modeKey, syntax);

            return new { success = true, modeKey = modeKey, mode = mode };
        }

        /// <summary>
        /// Only paths under "Licenses/" or exactly "License.txt" without ".." are read, resolved
        /// against the directory of this assembly.
        /// </summary>
        public dynamic GetFileText(string fileName)
        {
            // check that the file to return is in the whitelist
            if ((!fileName.StartsWith("Licenses/") && !(fileName == "License.txt")) || fileName.Contains(".."))
                return new { success = false, error = "Cannot access this file." };

            string text;
            try
            {
                using (var stream = System.IO.File.Open(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetType().Assembly.Location), fileName), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (var reader = new System.IO.StreamReader(stream))
                    text = reader.ReadToEnd();
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing license file is reported as success with an explanatory text, so the
                // UI shows the message instead of an error.
                return new { success = true, text = "License file could not be found. Check your Modest Toolset installation." };
            }
            catch (Exception e)
            {
                return new { success = false, error = "Error reading license text:\n" + e.Message };
            }

            return new { success = true, text = text };
        }

        public dynamic GetToolsetVersion()
        {
            var authors = "Alex Example, Blake Sample, Casey Placeholder, Dana Demo, Eli Testperson, Frankie Mockname, Gale Dummyname";
            var lastComma = authors.LastIndexOf(',');
            authors = authors.Substring(0, lastComma) + " and" + authors.Substring(lastComma + 1);

            return new
            {
                success = true,
                version = !String.IsNullOrEmpty(ApplicationStamp.Version) ? ApplicationStamp.Version : GetType().Assembly.GetName().Version.ToString(3),
                authors = authors,
                copyright = "Copyright © 2008-2009, Alex Example\nCopyright © 2009-2015, Alex Example / Example University\nCopyright © 2015-2016, Alex Example / Sample University\nAll rights reserved."
            };
        }

        /// <summary>
        /// Only checks that a FileInfo can be built from the name; an invalid path is still a
        /// successful call with valid false and the exception message.
        /// </summary>
        public dynamic CheckFileName(string fileName)
        {
            System.IO.FileInfo fileInfo;

            try
            {
                fileInfo = new System.IO.FileInfo(fileName);
            }
            catch (Exception e)
            {
                return new { success = true, valid = false, error = e.Message };
            }

            return new { success = true, valid = true, exists = fileInfo.Exists };
        }

        /// <summary>
        /// Loads the formalism from one empty stream and a null name per document part, so the
        /// panel starts with all file names null. SaveDocument then refuses it until SaveDocumentAs
        /// supplies names.
        /// </summary>
        public dynamic CreateNewDocument(string inputFormalismId)
        {
            var inputFormalism = Modularity.Components.Instance[new Guid(inputFormalismId)] as ITextInputFormalism;

            if (inputFormalism == null)
                return new { success = false, error = "Invalid input formalism." };

            var descriptions = inputFormalism.FileDescriptions;

            var errorHandler = new InlineErrorHandler();
            var document = inputFormalism.LoadDocument(descriptions.Select(_ => new System.IO.MemoryStream(0)), descriptions.Select(_ => (string)null), new OperationState(new CancellationToken(), 500), errorHandler);
            if (errorHandler.HasError)
                return new { success = false, error = errorHandler.Message };

            // DateTime.MaxValue stands in the load-time slot because there is no file time for an
            // unsaved document.
            var panel = new DocumentPanel(document, new string[inputFormalism.FileDescriptions.Count()], DateTime.MaxValue);
            panels.Add(panel.Id, panel);

            return ToJSON(document, panel.Id);
        }

        /// <summary>
        /// Needs exactly one file name per document part of the formalism, in the same order.
        /// </summary>
        public dynamic OpenDocument(string inputFormalismId, string[] fileNames)
        {
            var inputFormalism = Modularity.Components.Instance[new Guid(inputFormalismId)] as ITextInputFormalism;

            if (inputFormalism == null)
                return new { success = false, error = "Invalid input formalism." };

            var fileCount = inputFormalism.FileDescriptions.Count();
            if (fileCount != fileNames.Length)
                return new { success = false, error = "Incorrect number of files (need " + fileCount.ToString(CultureInfo.InvariantCulture) + ", was given " + fileNames.Length.ToString(CultureInfo.InvariantCulture) + ")." };

            var streams = new System.IO.Stream[fileNames.Length];
            // Taken before the files are opened, so the panel's load time is not later than the
            // read.
            var loadTimeStamp = DateTime.UtcNow;

            ITextDocument document;
            // The finally block disposes every stream opened so far, including when an early
            // return happens halfway through the loop, so LoadDocument must finish reading before
            // it returns.
            try
            {
                for (var i = 0; i < fileNames.Length; ++i)
                {
                    try
                    {
                        streams[i] = System.IO.File.Open(fileNames[i], System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        return new { success = false, error = "File \"" + fileNames[i] + "\" does not exist." };
                    }
                    catch (Exception e)
                    {
                        return new { success = false, error = "Could not open file \"" + fileNames[i] + "\": " + e.Message };
                    }
                }

                var errorHandler = new InlineErrorHandler();
                document = inputFormalism.LoadDocument(streams, fileNames, new OperationState(new CancellationToken(), 500), errorHandler);
                if (errorHandler.HasError)
                    return new { success = false, error = errorHandler.Message };
            }
            finally
            {
                foreach (var stream in streams)
                    if (stream != null)
                        stream.Dispose();
            }

            var panel = new DocumentPanel(document, fileNames, loadTimeStamp);
            panels.Add(panel.Id, panel);

            return ToJSON(document, panel.Id);
        }

        /// <summary>
        /// Checks partIndex against the panel's file-name count, which matches the number of parts,
        /// and replaces the text of that part in memory only.
        /// </summary>
        public dynamic SetDocumentPartText(Guid documentId, int partIndex, string text)
        {
            DocumentPanel panel;
            if (!panels.ContainsKey(documentId) || (panel = panels[documentId] as DocumentPanel) == null)
                return new { success = false, error = "Invalid document id." };

            if (partIndex >= panel.FileNames.Length)
                return new { success = false, error = "Invalid document part index." };

            panel.Document.Parts.Skip(partIndex).First().Text = text;

            return new { success = true };
        }

        /// <summary>
        /// Saves to the panel's current names and refuses while any part has no name; LoadTimeUtc
        /// advances only on success.
        /// </summary>
        public dynamic SaveDocument(Guid documentId)
        {
            DocumentPanel panel;
            if (!panels.ContainsKey(documentId) || (panel = panels[documentId] as DocumentPanel) == null)
                return new { success = false, error = "Invalid document id." };

            var filenames = panel.FileNames;
            if (filenames.Any(fn => fn == null))
                return new { success = false, error = "Missing filename for document part." };

            var result = DoSaveDocument(panel.Document, filenames);
            if (result.success)
                panel.LoadTimeUtc = DateTime.UtcNow;

            return result;
        }

        /// <summary>
        /// Requires one non-null name per part. The panel takes on the new names and load time only
        /// when every part was written.
        /// </summary>
        public dynamic SaveDocumentAs(Guid documentId, string[] fileNames)
        {
            if (fileNames.Any(fn => fn == null))
                return new { success = false, error = "Missing filename for document part." };

            DocumentPanel panel;
            if (!panels.ContainsKey(documentId) || (panel = panels[documentId] as DocumentPanel) == null)
                return new { success = false, error = "Invalid document id." };

            if (panel.FileNames.Length != fileNames.Length)
                return new { success = false, error = "Incorrect number of files (need " + panel.FileNames.Length.ToString(CultureInfo.InvariantCulture) + ", was given " + fileNames.Length.ToString(CultureInfo.InvariantCulture) + ")." };

            var result = DoSaveDocument(panel.Document, fileNames);
            if (result.success)
            {
                panel.LoadTimeUtc = DateTime.UtcNow;
                panel.FileNames = fileNames;
            }

            return result;
        }

        /// <summary>
        /// FileMode.Create makes or truncates each target before the document writes to it; all
        /// opened streams are disposed in finally, whether the save succeeds, fails or returns
        /// early.
        /// </summary>
        static dynamic DoSaveDocument(ITextDocument document, string[] fileNames)
        {
            var streams = new System.IO.Stream[fileNames.Length];

            try
            {
                for (var i = 0; i < fileNames.Length; ++i)
                {
                    try
                    {
                        streams[i] = System.IO.File.Open(fileNames[i], System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    }
                    catch (Exception e)
                    {
                        return new { success = false, error = "Could not open file \"" + fileNames[i] + "\": " + e.Message };
                    }
                }

                var errorHandler = new InlineErrorHandler();
                document.Save(streams, fileNames, new OperationState(new CancellationToken(), 500), errorHandler);
                if (errorHandler.HasError)
                    return new { success = false, error = errorHandler.Message };
            }
            finally
            {
                foreach (var stream in streams)
                    if (stream != null)
                        stream.Dispose();
            }

            // Returns the name and part names after saving, so the UI can update titles that may
            // follow from the new file names.
            return new { success = true, title = document.Name, parts = document.Parts.Select(part => part.Name).ToArray() };
        }

        public dynamic GetDocumentFileNames(Guid documentId)
        {
            DocumentPanel panel;
            if (!panels.ContainsKey(documentId) || (panel = panels[documentId] as DocumentPanel) == null)
                return new { success = false, error = "Invalid document id." };

            return new { success = true, fileNames = panel.FileNames };
        }

        /// <summary>
        /// Null document and part names are sent as "Unnamed". changed is true as soon as any
        /// single part reports a change.
        /// </summary>
        dynamic ToJSON(ITextDocument document, Guid id)
        {
            return new
            {
                success = true,
                type = "TextDocument",
                id = id,
                title = document.Name ?? "Unnamed",
                inputFormalism = document.InputFormalism,
                changed = document.Parts.Any(part => part.IsChanged),
                parts = document.Parts.Select(part => new
                {
                    name = part.Name ?? "Unnamed",
                    desc = part.Description,
                    text = part.Text
                }).ToArray()
            };
        }

        /// <summary>
        /// Exposes the live panel dictionary, so changes made through it take effect immediately on
        /// this object.
        /// </summary>
        internal IDictionary<Guid, UIPanel> Panels { get { return panels; } }

        /// <summary>
        /// Always throws, so this object can never serve as the handler that collects errors.
        /// </summary>
        public void Add(IError error)
        {
            throw new NotSupportedException();
        }
    }
}
