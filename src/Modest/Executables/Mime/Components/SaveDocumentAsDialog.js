// Save as: a file name per part, asking before an existing file is overwritten.
mime.saveDocumentAsDialog = {
	files: ko.observableArray(),

	open: function (document) {
		var dialog = mime.saveDocumentAsDialog;
		websocketAjax('getDocumentFileNames.ajax', { documentId: document.id }, function (reply) {
			dialog.files(_.map(reply.fileNames, function (fileName, index) {
				return new mime.FileField(document.parts[index].description, fileName || '', false);
			}));
			mime.dialog.open('saveDocumentAsDialog', 'Save as', {
				Save: function () {
					mime.checkFileFields(dialog.files(), function () {
						var existing = _.filter(dialog.files(), function (field) { return field.exists; });
						if (existing.length && !confirm('Overwrite ' + _.map(existing, function (field) { return field.fileName(); }).join(', ') + '?'))
							return;
						var fileNames = _.map(dialog.files(), function (field) { return field.fileName(); });
						websocketAjax('saveDocumentAs.ajax', { documentId: document.id, fileNames: fileNames }, function (saved) {
							if (saved.success) {
								mime.dialog.close('saveDocumentAsDialog');
								mime.documentSaved(document, saved);
							}
						});
					});
				},
				Cancel: function () { mime.dialog.close('saveDocumentAsDialog'); }
			});
		});
	}
};
