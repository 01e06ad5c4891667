// コピーボタンと見出し一覧の開閉
document.addEventListener('DOMContentLoaded', function () {
	document.querySelectorAll('.outline.close_start li > ul').forEach(function (u) { u.style.display = 'none'; });
});
document.addEventListener('click', function (e) {
	var t = e.target;
	if (t.classList.contains('pre-copy-btn')) {
		navigator.clipboard.writeText(t.nextElementSibling.innerText);
	} else if (t.classList.contains('open_all_outline') || t.classList.contains('close_all_outline')) {
		var box = t;
		while ((box = box.nextElementSibling) && !box.classList.contains('outline'));
		if (box) box.querySelectorAll('li > ul').forEach(function (u) { u.style.display = t.classList.contains('open_all_outline') ? '' : 'none'; });
	}
});
