// What the parameter dialogs share: editable rows made from mime's parameter rows, either
// ToDynamic's { Name, DisplayName, Description, Type: { Type, States }, Value } or the general
// settings' { key, name, description, type: { name }, value }, and sent back as
// { key, name, type: { name }, value }.
mime.ParameterRow = function (row) {
	var self = this;
	var value = row.key ? row.value : row.Value;
	self.key = row.key || row.Name;
	self.name = row.key ? row.name : row.DisplayName;
	self.description = row.key ? row.description : row.Description;
	self.typeName = row.key ? row.type.name : row.Type.Type;
	self.states = row.key ? [] : row.Type.States || [];
	self.value = ko.observable(value === null ? '' : value);
	self.checked = ko.computed({
		read: function () { return self.value() === true || self.value() === 1 || self.value() === '1'; },
		write: function (checked) { self.value(checked); }
	});
};

mime.parameterRows = function (rows) {
	return _.map(rows, function (row) { return new mime.ParameterRow(row); });
};

// The rows as the JSON text that the *.json.ajax requests read.
mime.parametersJson = function (rows) {
	return JSON.stringify(_.map(rows, function (row) {
		return { key: row.key, name: row.name, type: { name: row.typeName }, value: row.typeName === 'Boolean' ? row.checked() : row.value() };
	}));
};

// Calls changed whenever a row's value changes.
mime.onRowsChanged = function (rows, changed) {
	_.each(rows, function (row) { row.value.subscribe(changed); });
};
