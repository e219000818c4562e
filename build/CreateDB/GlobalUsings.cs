// Namespaces that the installer's files use without naming them (011 was one program with its library,
// now in Core). One line each; keep them sorted.
global using Aldetra.EasyShare.PublicFunctions;
global using DBInit;
global using ESCore;
global using System;
