// Last of the resources: binds the view model, then brings back the panels and settings.
$.hotkeys.options.filterInputAcceptingElements = false;
$.hotkeys.options.filterTextInputs = false;
ko.applyBindings(mime);

websocketAjax('getGeneralSettings.ajax', {}, function (reply) {
	mime.applySettings(reply.settings);
});

websocketAjax('getUIState.ajax', {}, function (state) {
	mime.restorePanels(state);
});

$(window).on('beforeunload', function () {
	websocketAjax('onClosed.ajax');
});
