// Injected at document creation: keeps each skp-open message from the host
// until the page registers with window.skpHost.onOpen(fn), then hands them on.
(function () {
    var pending = [];
    var handler = null;

    window.skpHost = {
        onOpen: function (fn) {
            handler = fn;
            while (pending.length > 0) fn(pending.shift());
        }
    };

    if (window.chrome && window.chrome.webview) {
        window.chrome.webview.addEventListener("message", function (e) {
            var msg = e.data;
            if (!msg || msg.type !== "skp-open") return;
            if (handler) handler(msg);
            else pending.push(msg);
        });
    }
})();
