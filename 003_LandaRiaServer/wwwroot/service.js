// Calls of the /service request API for the pages, and a plain table of the objects a reply lists.
function call(method, args) {
	return fetch("service?method=" + method + "&format=json" + (args || ""), { credentials: "same-origin" }).then(function (r) { return r.json(); });
}

function table(id, rows, action, onAction) {
	var t = document.getElementById(id);
	t.innerHTML = "";
	(rows || []).forEach(function (row, i) {
		var keys = Object.keys(row);
		if (i == 0) {
			var head = t.insertRow();
			keys.forEach(function (k) { head.insertCell().textContent = k; });
		}
		var tr = t.insertRow();
		keys.forEach(function (k) { tr.insertCell().textContent = typeof row[k] == "object" ? JSON.stringify(row[k]) : row[k]; });
		if (action) {
			var b = document.createElement("button");
			b.textContent = action;
			b.onclick = function () { onAction(row); };
			tr.insertCell().appendChild(b);
		}
	});
}
