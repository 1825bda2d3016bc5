// The toolbar's buttons and their hotkeys; each opens its screen.
// Analyse needs an input toolchain that reads the document's formalism.
mime.analysableFormalisms = ko.observableArray();
websocketAjax('getTextInputFormalisms.ajax', {}, function (reply) {
	mime.analysableFormalisms(_.pluck(_.where(reply.formalisms, { toolchains: true }), 'id'));
});

mime.toolbar = {
	documentActive: ko.pureComputed(function () {
		return !!mime.activePanel() && mime.activePanel().type === 'TextDocument';
	}),
	analysable: ko.pureComputed(function () {
		return mime.toolbar.documentActive() && _.contains(mime.analysableFormalisms(), mime.activePanel().inputFormalism);
	}),
	newDocument: function () { mime.newDocumentDialog.open(); },
	openDocument: function () { mime.openDocumentDialog.open(); },
	save: function () { mime.saveDocument(mime.activePanel()); },
	saveAs: function () { mime.saveDocumentAsDialog.open(mime.activePanel()); },
	analyse: function () { mime.createAnalysisPanel(mime.activePanel()); },
	options: function () { mime.optionsDialog.open(); }
};

_.each({ 'ctrl+n': 'newDocument', 'ctrl+o': 'openDocument', 'ctrl+s': 'save' }, function (action, keys) {
	$(document).bind('keydown', keys, function () {
		if (action !== 'save' || mime.toolbar.documentActive())
			mime.toolbar[action]();
		return false;
	});
});
