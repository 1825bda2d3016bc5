// What the components share: the view model that Mime.js binds, and its helpers.
var mime = {
	// Panel constructors by the type that mime gives each panel.
	panelTypes: {},

	// Adds a knockout template for a component that has no HTML resource of its own.
	addTemplate: function (id, html) {
		$('<script type="text/html">').attr('id', id).text(html).appendTo('#mainContentDiv');
	}
};
