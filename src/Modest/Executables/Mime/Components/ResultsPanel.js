// The results of an analysis run, as they came.
mime.panelTypes.Results = function (data) {
	mime.Panel(this, data, '', 'resultsPanelTemplate');
	this.title = mime.documentTitle('Results', data.documentId);
	this.results = data.results.join('');
};
