// Namespaces that the uninstaller's files use without naming them (026 was built with 011's library, now
// in Core). One line each; keep them sorted.
global using ESCore;
