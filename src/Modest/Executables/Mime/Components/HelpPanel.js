// The Help tab: mime's help pages in a frame.
mime.addTemplate('helpPanelTemplate', '<iframe class="helpFrame" data-bind="attr: { src: url }"></iframe>');

mime.panelTypes.Help = function (data) {
	mime.Panel(this, data, 'Help', 'helpPanelTemplate');
	this.url = data.url;
};

mime.showHelp = function () {
	websocketAjax('showHelp.ajax', {}, function (reply) {
		mime.openPanel(reply.panelData);
	});
};
