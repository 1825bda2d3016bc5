// One part of a document, edited in a CodeMirror editor that follows the general settings.
mime.settings = {
	tabWidth: ko.observable(4),
	showLineNumbers: ko.observable(true),
	autoCloseBrackets: ko.observable(true),
	showTrailingSpace: ko.observable(false)
};

// Takes the rows of getGeneralSettings (key TabWidth sets settings.tabWidth, and so on).
mime.applySettings = function (rows) {
	_.each(rows, function (row) {
		mime.settings[row.key.charAt(0).toLowerCase() + row.key.substring(1)](row.value);
	});
};

mime.TextDocumentPart = function (document, data, index) {
	var part = this;
	part.name = ko.observable(data.name === 'Unnamed' ? null : data.name);
	part.description = data.desc;
	part.text = ko.observable(data.text);
	part.mode = ko.observable(null);

	part.text.subscribe(function (text) {
		document.changed(true);
		websocketAjax('setDocumentPartText.ajax', { documentId: document.id, partIndex: index, text: text });
	});

	// The mode's script defines the CodeMirror mode named modeKey.
	websocketAjax('getSyntaxHighlightingMode.ajax', { inputFormalismId: document.inputFormalism, partIndex: index }, function (reply) {
		if (!CodeMirror.modes[reply.modeKey])
			new Function(reply.mode)();
		part.mode(reply.modeKey);
	});
};
