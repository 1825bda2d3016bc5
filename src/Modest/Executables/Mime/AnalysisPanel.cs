/*
 * Runs one analysis of a document panel's text on a background thread and exposes its progress,
 * messages and results to callers that poll. Start resolves the chosen analysis toolchain and the
 * input toolchain matching the document's formalism. AnalysisThread then loads a model, parses the
 * experiment strings and analyzes, recording the outcome in analysisState. Fields shared with that
 * thread are changed under analysisLock, which GetStatus, GetResults and Stop also take. The
 * toolchain choice, the per-toolchain parameters and the experiment strings go through
 * serialization and through GetState/UpdateState; GetObjectData writes none of the run fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
    [Serializable]
    internal sealed class AnalysisPanel : UIPanel
    {
        /// <summary>
        /// Key into Mime.Instance.Panels for the DocumentPanel whose document Start analyzes;
        /// UpdateState rejects state carrying any other id.
        /// </summary>
        private readonly Guid documentId;
        /// <summary>
        /// Keeps its default value when no analysis toolchain is available at construction.
        /// </summary>
        private Guid analysisToolchainId;

        /// <summary>
        /// Parameter objects cached per toolchain id and filled lazily by GetCurrentParameters, so
        /// switching to another toolchain and back returns the same object as before.
        /// </summary>
        private Dictionary<Guid, IParameterObject> analysisToolchainConfigurations;

        /// <summary>
        /// Set only while a run is under way: Start refuses to begin while it is non-null, and the
        /// thread's finally block clears it.
        /// </summary>
        private Thread analysisThread;
        private CancellationTokenSource analysisCancellation;
        /// <summary>
        /// Stays null until the first Start; GetStatus relies on that to report an inactive panel.
        /// </summary>
        private OperationState analysisProgress;
        private string[] experimentStrings = new string[0];

        /// <summary>
        /// Collects the run's messages; GetResults drops it once no thread is running.
        /// </summary>
        private ProgressErrorHandler analysisErrors;
        private IAnalysisResults analysisResults;
        private AnalysisState analysisState;
        private object analysisLock = new object();

        public AnalysisPanel(Guid documentId)
        {
            this.documentId = documentId;
            analysisToolchainConfigurations = new Dictionary<Guid, IParameterObject>();
            // The default is simply the first toolchain AvailableComponents yields, so it depends
            // on that enumeration order.
            var tc = Components.Instance.AvailableComponents.OfType<IAnalysisToolchain>().FirstOrDefault();
            if (tc != null)
                analysisToolchainId = tc.Id;
        }

        // Deserialization constructor

        public AnalysisPanel(SerializationInfo information, StreamingContext context)
            : base(information, context)
        {
            // These keys must match the names GetObjectData writes.
            documentId = (Guid)information.GetValue("documentId", typeof(Guid));
            analysisToolchainId = (Guid)information.GetValue("analysisToolchainId", typeof(Guid));
            analysisToolchainConfigurations = (Dictionary<Guid, IParameterObject>)information.GetValue(
                "analysisToolchainConfigurations", typeof(Dictionary<Guid, IParameterObject>));
            experimentStrings = (string[])information.GetValue("experimentStrings", typeof(string[]));
        }

        // Serialization override

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("documentId", documentId);
            info.AddValue("analysisToolchainId", analysisToolchainId);
            info.AddValue("analysisToolchainConfigurations", analysisToolchainConfigurations);
            info.AddValue("experimentStrings", experimentStrings);
        }

        // "Virtual JSON members" for access by client code

        public override object GetState()
        {
            // The base state object is extended with extra dynamic properties for the client.
            dynamic state = base.GetState();
            state.documentId = documentId;
            state.analysisToolchainId = analysisToolchainId;

            // Creates and caches parameters for the current toolchain if none exist yet.
            var parameters = GetCurrentParameters();
            state.currentParameters = ParameterObjectExtensions.ToDynamic(parameters);
            // Both a structured form and a text form of the same parameters are sent.
            state.currentParametersText = parameters.ToString();
            state.experimentStrings = experimentStrings;
            return state;
        }

        public override void UpdateState(dynamic state)
        {
            Guid stateDocumentId;
            Guid stateToolchainId;
            // Throws if either id fails to parse or if the document id differs; the toolchain id
            // only needs to parse.
            if (!Guid.TryParse((string)state.documentId, out stateDocumentId) || documentId != stateDocumentId
                || !Guid.TryParse((string)state.analysisToolchainId, out stateToolchainId))
                throw new InvalidOperationException();

            // Loads the client's values into the cached parameters of the toolchain that was
            // current before this call.
            var newParameters = GetCurrentParameters();
            newParameters.LoadFromDynamic((object[])state.currentParameters);

            // When the toolchain changed, the panel switches to it and fetches (or creates) that
            // toolchain's cached parameters; only when it is unchanged are the loaded parameters
            // passed on to Mime.Instance.UpdateParameters.
            if (analysisToolchainId != stateToolchainId)
            {
                analysisToolchainId = stateToolchainId;
                newParameters = GetCurrentParameters();
            }
            else
                Mime.Instance.UpdateParameters(stateToolchainId, newParameters);
            // Each element must be a string, otherwise the cast throws.
            experimentStrings = Array.ConvertAll((object[])state.experimentStrings, obj => (string)obj);
        }
        
        private IParameterObject GetCurrentParameters()
        {
            // Example: the first call for id X stores Mime.Instance.GetParameters(X); every later
            // call for X returns that same stored object.
            if (!analysisToolchainConfigurations.ContainsKey(analysisToolchainId))
                analysisToolchainConfigurations.Add(analysisToolchainId,
                    Mime.Instance.GetParameters(analysisToolchainId));
            return analysisToolchainConfigurations[analysisToolchainId];
        }

        // Analysis methods

        public void Start()
        {
            lock (analysisLock)
            {
                // Only one run per panel at a time.
                if (analysisThread != null)
                    throw new InvalidOperationException();

                analysisCancellation = new CancellationTokenSource();
                analysisProgress = new OperationState(analysisCancellation.Token, 500);
                analysisErrors = new ProgressErrorHandler();
                analysisResults = null;
                // Failed until the thread starts, so that a Start that throws below leaves no run
                // that reports Running.
                analysisState = AnalysisState.Failed;

                // Get and validate parameters; checking for errors at this point is required to avoid
                // deadlocks in callers that try to query the status of the thread before a parameter
                // exception has been thrown.

                var analysisParameters = GetCurrentParameters();
                // Invalid parameters stop Start here, before any thread exists, so the caller sees
                // the exception directly.
                if (!string.IsNullOrEmpty(analysisParameters.Error))
                    throw new InvalidOperationException();

                var analysisToolchain = (IAnalysisToolchain)Components.Instance.GetRequired(analysisToolchainId);
                var document = ((DocumentPanel)Mime.Instance.Panels[documentId]).Document;
                // First throws when no input toolchain matches the document's formalism, which
                // leaves the state Failed as described above.
                var inputToolchain = Components.Instance.AvailableComponents
                    .OfType<IInputToolchain>()
                    .Where(toolchain => toolchain.InputFormalism == document.InputFormalism)
                    .First();
                var inputParameters = Mime.Instance.GetSettings(inputToolchain.Id);

                // Running is set inside the lock right before the thread is created, so a status
                // reader never sees Running without a thread.
                analysisState = AnalysisState.Running;
                // The lambda captures the toolchains, parameters and document resolved here, so a
                // later UpdateState does not change this run.
                analysisThread = new Thread(() => AnalysisThread(inputToolchain, inputParameters, analysisToolchain, analysisParameters, document));
                analysisThread.Start();
            }
        }

        private void AnalysisThread(IInputToolchain inputToolchain, IParameterObject inputParameters,
            IAnalysisToolchain analysisToolchain, IParameterObject analysisParameters, ITextDocument document)
        {
            var cancellationToken = analysisProgress.CancellationToken;
            try
            {
                // progresses[0], [1] and [2] serve loading, experiment parsing and analysis, in
                // that order.
                var progresses = analysisProgress.Bind(1.0f, 1.0f, 99.0f);
                var model = inputToolchain.Load(inputParameters, document, progresses[0], analysisErrors);
                // A null model ends the run here; the finally block then marks it Failed or
                // Stopped.
                if (model == null)
                    return;

                progresses[1].Status = "Parsing experiments...";
                // The experimentStrings field is read at this point, not when Start was called.
                var experiments = Experiment.Parse(
                    analysisToolchain.GetExperimentParameters(analysisParameters, model),
                    experimentStrings,
                    CultureInfo.InvariantCulture,
                    analysisErrors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument),
                        analysisToolchain.Id));
                // Parsing progress reaches full only on success, but that step is marked completed
                // in either case.
                if (experiments != null)
                    progresses[1].Progress = 1.0f;
                progresses[1].MarkCompleted();
                if (experiments == null)
                    return;

                analysisResults = analysisToolchain.Analyze(analysisParameters, model, experiments,
                    progresses[2], analysisErrors);
                // Cancellation is checked first, so a cancelled run reports Cancelled even if
                // results came back; each status text is set only when the toolchain left none.
                if (analysisCancellation.IsCancellationRequested)
                {
                    if (string.IsNullOrEmpty(analysisProgress.Status))
                        analysisProgress.Status = "Cancelled.";
                }
                else if (analysisResults == null)
                {
                    if (string.IsNullOrEmpty(analysisProgress.Status))
                        analysisProgress.Status = "Aborted.";
                }
                else
                {
                    // This is the only path that sets Successful.
                    analysisProgress.Status = "Done.";
                    analysisState = AnalysisState.Successful;
                }
            }
            catch (Exception ex)
            {
                // A toolchain that throws fails the run with its message instead of ending mime.
                analysisErrors.Add(new Error(string.Empty, ex.Message, Severity.Error,
                    new DocumentLocation(document), analysisToolchain.Id));
            }
            finally
            {
                // Protect state variables
                lock (analysisLock)
                {
                    // Example: Stop during Analyze leads to the status "Cancelled." here, then an
                    // "Analysis stopped." error and the state Stopped; a null model without
                    // cancellation ends as Failed.
                    if (analysisState != AnalysisState.Successful)
                    {
                        if (analysisCancellation.IsCancellationRequested)
                        {
                            analysisErrors.Add(new Error(
                                string.Empty, "Analysis stopped.", Severity.Error,
                                new DocumentLocation(document), analysisToolchain.Id));
                            analysisState = AnalysisState.Stopped;
                        }
                        else
                            analysisState = AnalysisState.Failed;
                    }
                    // Clearing the thread and the token source lets Start run again and turns a
                    // later Stop into a no-op.
                    analysisProgress.MarkCompleted();
                    analysisThread = null;
                    analysisCancellation = null;
                }
            }
        }

        // An independent flag would cause deadlocks or subtle timing issues, since the results
        // need to be atomically available.
        private enum AnalysisState : byte
        {
            Running,
            Successful,
            Stopped,
            Failed
        }

        /// <summary>
        /// Returns null while a run is under way, after a failed run, or on a second call.
        /// </summary>
        public IAnalysisResults GetResults()
        {
            // Results and errors can be handed out only once. After this call GetStatus reports no
            // messages until the next Start; a run still under way keeps its errors.
            lock (analysisLock)
            {
                var results = analysisResults;
                analysisResults = null;
                if (analysisThread == null)
                    analysisErrors = null;
                return results;
            }
        }

        public void Stop()
        {
            lock (analysisLock)
            {
                // Cancellation is only requested; the thread ends when the toolchain notices the
                // token.
                if (analysisCancellation != null)
                    analysisCancellation.Cancel();
            }
        }

        public object GetStatus(int timeout)
        {
            // The sleep happens outside the lock, so the poll delay never blocks the analysis
            // thread or other callers.
            System.Threading.Thread.Sleep(timeout);
            lock (analysisLock)
            {
                // A panel that has not run an analysis since it was made or restored has none.
                if (analysisProgress == null)
                    return new { active = false };
                return new
                {
                    active = true,
                    state = analysisState.ToString(),
                    progress = analysisProgress.Status,
                    percentage = analysisProgress.Progress,
                    messages = analysisErrors == null ?
                        new object[0] :
                        analysisErrors.GetNewErrors().Select(ErrorToDynamicMessage).ToArray()
                };
            }
        }

        /// <summary>
        /// Converts one error into the anonymous message shape sent in GetStatus.
        /// </summary>
        private object ErrorToDynamicMessage(IError error)
        {
            return new
                       {
                           severity = SeverityToString(error.Severity),
                           message = ErrorToString(error)
                       };
        } 

        private string ErrorToString(IError error)
        {
            // Example: location "m.txt:3", identifier "E1" and message "bad" give "m.txt:3: E1:
            // bad"; a DocumentLocation with an empty identifier gives just "bad".
            return (error.Location is DocumentLocation ? string.Empty : error.Location + ": ")
                   + (error.Identifier.Length == 0 ? string.Empty : error.Identifier + ": ")
                   + error.Message;
        }

        private string SeverityToString(Severity severity)
        {
            // Any severity other than Warning and Information, Error included, maps to "Error".
            switch (severity)
            {
                case Severity.Warning:
                    return "Warning";
                case Severity.Information:
                    return "Information";
                default:
                    return "Error";
            }
        }

        // Other members

        public override string Type
        {
            get { return "Analysis"; }
        }

        public Guid DocumentId
        {
            get { return documentId; }
        }
    }

    internal static class AnalysisResultsExtensions
    {
        /// <summary>
        /// Writes the results as text with the invariant culture and appends a line break.
        /// </summary>
        public static string ToDynamic(this IAnalysisResults results)
        {
            var sb = new StringBuilder();
            results.WriteResults(new StringWriter(sb, CultureInfo.InvariantCulture));
            return sb.AppendLine().ToString();
        }
    }
}
