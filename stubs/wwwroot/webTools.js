// Stand-in for the Elvavex framework's site script.
window.webTools = {
    // Submits the form natively, so the browser posts it to its action.
    submitForm: function (formId) { document.getElementById(formId).submit(); }
};
