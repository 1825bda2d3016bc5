// About: the version, its authors and the licence.
mime.aboutDialog = {
	version: ko.observable(''),
	authors: ko.observable(''),
	copyright: ko.observable(''),
	licence: ko.observable(''),

	open: function () {
		var dialog = mime.aboutDialog;
		websocketAjax('getToolsetVersion.ajax', {}, function (reply) {
			dialog.version(reply.version);
			dialog.authors(reply.authors);
			dialog.copyright(reply.copyright);
			websocketAjax('getFileText.ajax', { fileName: 'License.txt' }, function (licence) {
				dialog.licence(licence.text || '');
				mime.dialog.open('aboutDialog', 'About mime', { OK: function () { mime.dialog.close('aboutDialog'); } }, 640);
			});
		});
	}
};
