document.title += " (panel)";
