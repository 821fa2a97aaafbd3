// Placeholder: script of the Main page for subscription level 1.
