// Visar eller döljer elementet med angivet id.
function $Toggle(id) {
    var e = document.getElementById(id);
    if (e) e.style.display = (e.style.display == 'none') ? '' : 'none';
}

function swapPic(img) {
    img.src = (img.src.indexOf('plus.gif') >= 0) ? 'UpdateReportFiles/minus.gif' : 'UpdateReportFiles/plus.gif';
}

// Byter plus/minus på bilden som klickades; klicket går vidare till raden som byter bilden.
function changepic(event) {
    var e = event || window.event;
    if (e.stopPropagation) e.stopPropagation(); else e.cancelBubble = true;
    var img = e.target || e.srcElement;
    swapPic(img);
    var row = img.parentNode;
    while (row && !row.onclick) row = row.parentNode;
    if (row) {
        var id = /\$Toggle\('([^']+)'\)/.exec(row.getAttribute('onclick'));
        if (id) $Toggle(id[1]);
    }
}

// Byter plus/minus på bilderna med angivet namn.
function changepicByName(name) {
    var imgs = document.getElementsByName(name);
    for (var i = 0; i < imgs.length; i++) swapPic(imgs[i]);
}
