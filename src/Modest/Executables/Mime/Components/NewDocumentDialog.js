// New: picks a formalism and opens a new document of it.
mime.newDocumentDialog = {
	formalisms: ko.observableArray(),
	selected: ko.observable(),

	open: function () {
		var dialog = mime.newDocumentDialog;
		websocketAjax('getTextInputFormalisms.ajax', {}, function (reply) {
			dialog.formalisms(reply.formalisms);
			mime.dialog.open('newDocumentDialog', 'New document', {
				Create: function () {
					websocketAjax('createNewDocument.ajax', { inputFormalismId: dialog.selected().id }, function (document) {
						if (document.success) {
							mime.dialog.close('newDocumentDialog');
							mime.openPanel(document);
						}
					});
				},
				Cancel: function () { mime.dialog.close('newDocumentDialog'); }
			});
		});
	}
};
