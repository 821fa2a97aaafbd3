// Placeholder: script of the PartDetail page for subscription level 2.
