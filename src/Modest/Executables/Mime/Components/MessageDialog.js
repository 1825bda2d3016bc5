// Shows a message; every error reply ends here.
mime.messageDialog = {
	text: ko.observable(''),

	show: function (text, title) {
		mime.messageDialog.text(text);
		mime.dialog.open('messageDialog', title || 'mime', { OK: function () { mime.dialog.close('messageDialog'); } });
	}
};
