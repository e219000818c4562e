// Namespaces that the IM server's files use without naming them. One line each; keep them sorted.
global using Aldetra.EasyShare.PublicFunctions;
