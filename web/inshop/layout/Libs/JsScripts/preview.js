// Linked by ShopBasePage on a page in preview mode (?Preview=1): the body gets the class "preview"
// and a bar says that the page is a preview; where the page shows a draft product the page sets
// _previewShowingUnpublishedData, and the bar says that unpublished data is shown.
document.addEventListener("DOMContentLoaded", function () {
    var unpublished = typeof _previewShowingUnpublishedData !== "undefined" && _previewShowingUnpublishedData;
    var bar = document.createElement("div");
    bar.id = "previewBar";
    bar.textContent = unpublished ? "Preview: unpublished data is shown" : "Preview";
    bar.style.cssText = "position: fixed; left: 0; right: 0; bottom: 0; padding: .3em 1em; background: #fc0; color: #000;";
    document.body.classList.add("preview");
    document.body.appendChild(bar);
});
