// Stand-in for the knockout-codemirror binding library, which no registry serves: the binding
// "codemirror" puts a CodeMirror editor into its element. Its value is an object of CodeMirror
// options (observables allowed, applied again whenever they change); "value" is the observable
// text that the editor edits, and "visible" refreshes the editor when it is shown.
ko.bindingHandlers.codemirror = {
	init: function (element, valueAccessor) {
		var options = valueAccessor();
		var editor = CodeMirror(element, { value: ko.unwrap(options.value) || '' });
		editor.on('changes', function () {
			if (editor.getValue() !== options.value.peek())
				options.value(editor.getValue());
		});
		element.codeMirror = editor;
	},

	update: function (element, valueAccessor) {
		var options = valueAccessor();
		var editor = element.codeMirror;
		var value = ko.unwrap(options.value) || '';
		if (editor.getValue() !== value)
			editor.setValue(value);
		for (var name in options) {
			if (name !== 'value' && name !== 'visible' && editor.getOption(name) !== ko.unwrap(options[name]))
				editor.setOption(name, ko.unwrap(options[name]));
		}
		if (ko.unwrap(options.visible))
			setTimeout(function () { editor.refresh(); }, 0);
	}
};
