// The toolbar's buttons and their hotkeys; each opens its screen.
mime.toolbar = {
	documentActive: ko.pureComputed(function () {
		return !!mime.activePanel() && mime.activePanel().type === 'TextDocument';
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
