// Injected into the page by the native browser self-test. __trust__.inventoryWithContentGeometry() answers, as a
// JSON string, the page's address and title and its visible elements, each with its tag, id, text and rectangle
// in the page's coordinates.
var __trust__ = {
    inventoryWithContentGeometry: function () {
        var elements = [];
        var all = document.body ? document.body.getElementsByTagName('*') : [];

        for (var i = 0; i < all.length; i++) {
            var element = all[i];
            var rect = element.getBoundingClientRect();
            var style = window.getComputedStyle(element);

            if (rect.width === 0 || rect.height === 0 || style.visibility === 'hidden' || style.display === 'none') {
                continue;
            }

            elements.push({
                tag: element.tagName.toLowerCase(),
                id: element.id || null,
                text: (element.innerText || '').trim(),
                rect: { x: rect.left + window.scrollX, y: rect.top + window.scrollY, width: rect.width, height: rect.height }
            });
        }

        return JSON.stringify({ url: location.href, title: document.title, elements: elements });
    }
};
