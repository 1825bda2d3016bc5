// The analysis tab of a document: its toolchain, parameters and experiments, and the run.
mime.analysisToolchains = ko.observableArray();
websocketAjax('getAnalysisToolchains.ajax', {}, function (reply) {
	mime.analysisToolchains(reply.toolchains);
});

// The title of a panel that belongs to the document documentId.
mime.documentTitle = function (prefix, documentId) {
	return ko.pureComputed(function () {
		var document = mime.findPanel(documentId);
		return prefix + (document ? ': ' + document.title() : '');
	});
};

mime.panelTypes.Analysis = function (data) {
	var panel = this;
	mime.Panel(panel, data, '', 'analysisPanelTemplate');
	panel.title = mime.documentTitle('Analysis', data.documentId);
	panel.documentOpen = ko.pureComputed(function () { return !!mime.findPanel(data.documentId); });
	panel.toolchainId = ko.observable();
	panel.parametersText = ko.observable();
	panel.experiments = ko.observableArray();
	panel.running = ko.observable(false);
	panel.state = ko.observable('');
	panel.status = ko.observable('');
	panel.percentage = ko.observable(0);
	panel.messages = ko.observableArray();

	// Takes the panel's state as mime gives it.
	function take(state) {
		panel.parameters = state.currentParameters;
		panel.parametersText(state.currentParametersText);
		panel.experiments(_.map(state.experimentStrings, experiment));
		panel.toolchainId(state.analysisToolchainId);
	}

	function experiment(text) {
		var item = { text: ko.observable(text) };
		item.text.subscribe(function () { save(); });
		return item;
	}

	// Sends the whole state; refresh: a toolchain or parameters change, answered with the new state.
	function save(refresh, parameters) {
		var state = {
			id: panel.id,
			type: panel.type,
			documentId: data.documentId,
			analysisToolchainId: panel.toolchainId(),
			currentParameters: parameters || JSON.parse(mime.parametersJson(mime.parameterRows(panel.parameters))),
			currentParametersText: panel.parametersText(),
			experimentStrings: _.map(panel.experiments(), function (item) { return item.text(); })
		};
		websocketAjax(refresh ? 'updatePanelStateRefresh.json.ajax' : 'updatePanelState.json.ajax', { panelState: JSON.stringify(state) }, function (reply) {
			if (refresh && reply.success)
				take(reply.refresh);
		});
	}

	take(data);
	panel.toolchainId.subscribe(function () { save(true); });
	panel.setParameters = function (parameters) { save(true, parameters); };
	panel.addExperiment = function () { panel.experiments.push(experiment('')); save(); };
	panel.removeExperiment = function (item) { panel.experiments.remove(item); save(); };

	function poll() {
		if (panel.closed)
			return;
		websocketAjax('getAnalysisStatus.ajax', { panelId: panel.id, timeout: 300 }, function (status) {
			panel.state(status.state);
			panel.status(status.progress || '');
			panel.percentage(status.percentage);
			_.each(status.messages, function (message) { panel.messages.push(message); });
			if (status.state === 'Running')
				return poll();
			panel.running(false);
			if (status.state === 'Successful' && !panel.closed)
				websocketAjax('createResultsPanel.ajax', { analysisPanelId: panel.id }, function (results) {
					if (results.produced)
						mime.openPanel(results.panelData);
				});
		});
	}

	panel.start = function () {
		panel.messages([]);
		panel.running(true);
		websocketAjax('startAnalysis.ajax', { panelId: panel.id }, poll);
	};

	panel.stop = function () {
		websocketAjax('stopAnalysis.ajax', { panelId: panel.id });
	};
};

mime.createAnalysisPanel = function (document) {
	websocketAjax('createAnalysisPanel.ajax', { documentId: document.id }, function (reply) {
		mime.openPanel(reply.panelData);
	});
};
