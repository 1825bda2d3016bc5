// The parameters of an analysis panel's toolchain, checked as they are edited.
mime.componentParametersDialog = {
	rows: ko.observableArray(),
	error: ko.observable(''),

	open: function (panel) {
		var dialog = mime.componentParametersDialog;
		var rows = mime.parameterRows(panel.parameters);
		function validate(saved) {
			websocketAjax('validateComponentParameters.json.ajax', { componentId: panel.toolchainId(), parameters: mime.parametersJson(rows) }, function (reply) {
				dialog.error(reply.error || '');
				if (saved && reply.success)
					saved();
			}, true);
		}

		mime.onRowsChanged(rows, function () { validate(); });
		dialog.rows(rows);
		dialog.error('');
		mime.dialog.open('componentParametersDialog', 'Parameters', {
			OK: function () {
				validate(function () {
					mime.dialog.close('componentParametersDialog');
					panel.setParameters(JSON.parse(mime.parametersJson(rows)));
				});
			},
			Cancel: function () { mime.dialog.close('componentParametersDialog'); }
		});
	}
};
