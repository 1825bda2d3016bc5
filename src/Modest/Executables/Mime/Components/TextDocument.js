// A document: its id, title, changed mark and parts; saving it.
mime.TextDocument = function (document, data) {
	document.inputFormalism = data.inputFormalism;
	document.changed(data.changed);
	document.parts = _.map(data.parts, function (part, index) {
		return new mime.TextDocumentPart(document, part, index);
	});
};

// Save goes to Save as while a part has no file name.
mime.saveDocument = function (document) {
	websocketAjax('getDocumentFileNames.ajax', { documentId: document.id }, function (reply) {
		if (_.contains(reply.fileNames, null))
			mime.saveDocumentAsDialog.open(document);
		else
			websocketAjax('saveDocument.ajax', { documentId: document.id }, function (saved) {
				mime.documentSaved(document, saved);
			});
	});
};

mime.documentSaved = function (document, reply) {
	if (!reply.success)
		return;
	document.title(reply.title);
	document.changed(false);
	_.each(reply.parts, function (name, index) { document.parts[index].name(name); });
};
