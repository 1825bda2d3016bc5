// A file name field, checked with checkFileName as it changes; mustExist says that a missing
// file is an error.
mime.FileField = function (label, fileName, mustExist) {
	var field = this;
	field.label = label;
	field.fileName = ko.observable(fileName);
	field.error = ko.observable('');
	field.exists = false;

	field.check = function (callback) {
		websocketAjax('checkFileName.ajax', { fileName: field.fileName() }, function (reply) {
			field.exists = !!reply.exists;
			field.error(!reply.valid ? 'Invalid file name: ' + reply.error : mustExist && !reply.exists ? 'The file does not exist.' : '');
			if (callback)
				callback();
		});
	};
	field.fileName.subscribe(function () { field.check(); });
};

// Checks every field, then calls done when none has an error.
mime.checkFileFields = function (fields, done) {
	var pending = fields.length;
	_.each(fields, function (field) {
		field.check(function () {
			if (--pending === 0 && !_.some(fields, function (f) { return f.error(); }))
				done();
		});
	});
};

// Open: a formalism and one file per part.
mime.openDocumentDialog = {
	formalisms: ko.observableArray(),
	selected: ko.observable(),

	open: function () {
		var dialog = mime.openDocumentDialog;
		websocketAjax('getTextInputFormalisms.ajax', {}, function (reply) {
			dialog.formalisms(reply.formalisms);
			mime.dialog.open('openDocumentDialog', 'Open document', {
				Open: function () {
					mime.checkFileFields(dialog.files(), function () {
						var fileNames = _.map(dialog.files(), function (field) { return field.fileName(); });
						websocketAjax('openDocument.ajax', { inputFormalismId: dialog.selected().id, fileNames: fileNames }, function (document) {
							if (document.success) {
								mime.dialog.close('openDocumentDialog');
								mime.openPanel(document);
							}
						});
					});
				},
				Cancel: function () { mime.dialog.close('openDocumentDialog'); }
			});
		});
	}
};

mime.openDocumentDialog.files = ko.pureComputed(function () {
	var formalism = mime.openDocumentDialog.selected();
	return !formalism ? [] : _.map(formalism.filenames, function (name, index) {
		var extensions = _.map(formalism.filetypes[index], function (type) { return '.' + type.extension; }).join(', ');
		return new mime.FileField(name + ' (' + extensions + ')', '', true);
	});
});
