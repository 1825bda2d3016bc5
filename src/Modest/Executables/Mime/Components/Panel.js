// The tabs: one panel each, in mime's order; tabs past the cutoff are listed in the menu at the
// end of the bar.
(function () {
	var tabWidth = 170;

	mime.panels = ko.observableArray();
	mime.activePanel = ko.observable(null);
	mime.cutoff = ko.observable(1000);
	mime.tabMenuOpen = ko.observable(false);

	// Panel fields that every type shares; data is the panel's state as mime sends it.
	mime.Panel = function (panel, data, title, template) {
		panel.id = data.id;
		panel.type = data.type;
		panel.title = ko.observable(title);
		panel.changed = ko.observable(false);
		panel.template = template;
	};

	function create(data) {
		return new mime.panelTypes[data.type](data);
	}

	mime.findPanel = function (id) {
		return _.find(mime.panels(), function (panel) { return panel.id === id; });
	};

	mime.activate = function (panel) {
		mime.tabMenuOpen(false);
		mime.activePanel(panel);
		websocketAjax('setActivePanel.ajax', { panelId: panel ? panel.id : '00000000-0000-0000-0000-000000000000' });
	};

	// Shows a panel that mime has created, or the one it found open already.
	mime.openPanel = function (data) {
		var panel = mime.findPanel(data.id);
		if (!panel)
			mime.panels.push(panel = create(data));
		mime.activate(panel);
		return panel;
	};

	mime.closePanel = function (panel) {
		// From here on a panel sends nothing more for itself.
		panel.closed = true;
		websocketAjax('closePanel.ajax', { panelId: panel.id }, function (reply) {
			if (!reply.success)
				return;
			var index = mime.panels.indexOf(panel);
			mime.panels.remove(panel);
			if (mime.activePanel() === panel)
				mime.activate(mime.panels()[Math.min(index, mime.panels().length - 1)] || null);
		});
	};

	mime.movePanel = function (move) {
		websocketAjax('movePanel.ajax', { panelId: move.item.id, oldIndex: move.sourceIndex, newIndex: move.targetIndex });
	};

	mime.restorePanels = function (state) {
		mime.cutoff(state.cutoff);
		if (state.cutoff <= 0)
			updateCutoff();
		mime.panels(_.map(state.panels, create));
		mime.activePanel(mime.findPanel(state.activePanel) || null);
	};

	function fittingTabs() {
		return Math.max(1, Math.floor(($('#tabBar').width() - 80) / tabWidth));
	}

	function updateCutoff() {
		var cutoff = fittingTabs();
		if (cutoff !== mime.cutoff()) {
			mime.cutoff(cutoff);
			websocketAjax('setPanelCutoffCount.ajax', { panelCutoffCount: cutoff });
		}
	}

	$(window).on('resize', _.debounce(updateCutoff, 200));
})();
