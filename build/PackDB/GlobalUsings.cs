// Namespaces that the upgrade's files use without naming them (002 was built with 011's library, now in
// Core). One line each; keep them sorted.
global using Aldetra.EasyShare.PublicFunctions;
global using CLDBCommon;
global using DBInit;
