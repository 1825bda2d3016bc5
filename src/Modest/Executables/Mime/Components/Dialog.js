// Modal dialogs on jQuery UI: buttons maps each button's text to its action.
mime.dialog = {
	open: function (id, title, buttons, width) {
		$('#' + id).dialog({
			modal: true,
			title: title,
			width: width || 520,
			buttons: _.map(buttons, function (action, text) { return { text: text, click: action }; })
		});
	},

	close: function (id) {
		$('#' + id).dialog('close');
	}
};
