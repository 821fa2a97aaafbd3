// Placeholder: script of the Results page for subscription level 1.
