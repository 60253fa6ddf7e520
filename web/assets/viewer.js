// The viewer page: lists the models the host opens or the user drops, with their size,
// and drives the optional SU2026 pack. It renders no 3D.
(function () {
    var list = document.getElementById("models");
    var su8Status = document.getElementById("su8-status");
    var su8Install = document.getElementById("su8-install");
    var su8Installed = false;

    function listModel(name, text, bytes) {
        var item = document.createElement("li");
        item.textContent = name + " — " + text + " ";
        if (bytes && /\.skp$/i.test(name)) {
            var button = document.createElement("button");
            var result = document.createElement("span");
            button.className = "su8-convert";
            button.textContent = "SU2026 转换";
            button.hidden = !su8Installed;
            button.onclick = function () { convert(bytes, result); };
            item.appendChild(button);
            item.appendChild(result);
        }
        list.appendChild(item);
    }

    function listBytes(name, bytes) {
        listModel(name, bytes.byteLength + " 字节", bytes);
    }

    function openPayload(payload) {
        fetch("/__skp_file/" + encodeURIComponent(payload.token)).then(function (r) {
            if (!r.ok) { listModel(payload.name, "HTTP " + r.status); return; }
            return r.arrayBuffer().then(function (bytes) { listBytes(payload.name, bytes); });
        }).catch(function (e) { listModel(payload.name, String(e)); });
    }

    function convert(bytes, result) {
        result.textContent = " 转换中…";
        fetch("/__skp_su8/convert", { method: "POST", body: bytes }).then(function (r) {
            if (r.ok) return r.arrayBuffer().then(function (b) { result.textContent = " 转换结果 " + b.byteLength + " 字节"; });
            return r.json().then(function (j) { result.textContent = " 转换失败：" + j.error; });
        }).catch(function (e) { result.textContent = " 转换失败：" + e; });
    }

    function refreshSu8() {
        fetch("/__skp_su8/status").then(function (r) { return r.json(); }).then(function (s) {
            su8Installed = s.installed;
            su8Status.textContent = s.installed ? "已安装" : (s.available ? "可安装" : "不可用（未随程序提供）");
            su8Install.hidden = !(s.available && !s.installed);
            var buttons = document.querySelectorAll(".su8-convert");
            for (var i = 0; i < buttons.length; i++) buttons[i].hidden = !s.installed;
        });
    }

    su8Install.onclick = function () {
        fetch("/__skp_su8/install", { method: "POST" }).then(function (r) { return r.json(); }).then(function (j) {
            if (!j.ok) su8Status.textContent = "安装失败：" + j.error;
            else refreshSu8();
        });
    };

    document.addEventListener("dragover", function (e) { e.preventDefault(); });
    document.addEventListener("drop", function (e) {
        e.preventDefault();
        Array.prototype.forEach.call(e.dataTransfer.files, function (file) {
            file.arrayBuffer().then(function (bytes) { listBytes(file.name, bytes); });
        });
    });

    if (window.skpHost) window.skpHost.onOpen(openPayload);
    refreshSu8();
})();
