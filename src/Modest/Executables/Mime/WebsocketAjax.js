// The window's ajax calls, sent over mime's WebSocket. Replies carry no request id, and mime
// answers one message at a time, so the callbacks wait in order per url.
var websocketAjax = (function () {
	var waiting = {};

	// quiet: a failed reply goes to the callback alone, not to the message dialog.
	function call(url, data, callback, quiet) {
		if (url !== 'onClosed.ajax')
			(waiting[url] = waiting[url] || []).push({ callback: callback, quiet: quiet });
		window.mimeSocket.send(JSON.stringify({ cmd: 'ajax', url: url, data: data || {} }));
	}

	call.receive = function (url, data) {
		var request = (waiting[url] || []).shift() || {};
		if (data && data.success === false && !request.quiet)
			mime.messageDialog.show(data.error || data.message || 'The request failed.');
		if (request.callback)
			request.callback(data);
	};

	return call;
})();
