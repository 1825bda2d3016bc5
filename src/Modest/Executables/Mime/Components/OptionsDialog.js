// Options: the general settings, and the settings of each toolchain, checked as they are edited.
mime.optionsDialog = {
	sections: ko.observableArray(),
	section: ko.observable(),

	open: function () {
		var dialog = mime.optionsDialog;
		websocketAjax('getGeneralSettings.ajax', {}, function (general) {
			websocketAjax('getToolchainSettings.ajax', {}, function (toolchains) {
				var sections = [{ title: 'General', rows: mime.parameterRows(general.settings), error: ko.observable('') }];
				_.each(toolchains.parameters, function (toolchain) {
					var section = { id: toolchain.id, title: toolchain.title, rows: mime.parameterRows(toolchain.settings), error: ko.observable('') };
					mime.onRowsChanged(section.rows, function () {
						websocketAjax('validateComponentSettings.json.ajax', { componentId: section.id, settings: mime.parametersJson(section.rows) }, function (reply) {
							section.error(reply.error || '');
						}, true);
					});
					sections.push(section);
				});
				dialog.sections(sections);
				dialog.section(sections[0]);
				mime.dialog.open('optionsDialog', 'Options', { OK: dialog.save, Cancel: function () { mime.dialog.close('optionsDialog'); } }, 560);
			});
		});
	},

	// Saves every section; the dialog stays open on the first section that mime refuses.
	save: function () {
		var dialog = mime.optionsDialog;
		var sections = dialog.sections();
		var failed = null;
		var pending = sections.length;
		function done(section, error) {
			section.error(error || '');
			if (error && !failed)
				dialog.section(failed = section);
			if (--pending === 0 && !failed)
				mime.dialog.close('optionsDialog');
		}

		websocketAjax('setGeneralSettings.json.ajax', { settings: mime.parametersJson(sections[0].rows) }, function (reply) {
			mime.applySettings(reply.settings);
			if (reply.updateTrailingSpace)
				$('.CodeMirror').each(function () { this.CodeMirror.refresh(); });
			done(sections[0], reply.message);
		}, true);
		_.each(sections.slice(1), function (section) {
			websocketAjax('setComponentSettings.json.ajax', { componentId: section.id, settings: mime.parametersJson(section.rows) }, function (reply) {
				done(section, reply.error);
			}, true);
		});
	}
};
