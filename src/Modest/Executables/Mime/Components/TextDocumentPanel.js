// A document's tab and panel: one editor per part, titled by the part's name.
mime.addTemplate('textDocumentPanelTemplate',
	'<div class="documentPanel" data-bind="foreach: parts">' +
	'<div class="partTitle"><span data-bind="text: name() || \'Unnamed\'"></span> (<span data-bind="text: description"></span>)</div>' +
	'<div class="editor" data-bind="codemirror: { value: text, mode: mode, tabSize: $root.settings.tabWidth, indentUnit: $root.settings.tabWidth,' +
	' lineNumbers: $root.settings.showLineNumbers, autoCloseBrackets: $root.settings.autoCloseBrackets, showTrailingSpace: $root.settings.showTrailingSpace,' +
	' matchBrackets: true, visible: $parent === $root.activePanel() }"></div></div>');

mime.panelTypes.TextDocument = function (data) {
	mime.Panel(this, data, data.title, 'textDocumentPanelTemplate');
	mime.TextDocument(this, data);
};
