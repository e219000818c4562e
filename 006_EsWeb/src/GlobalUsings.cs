// Namespaces of Core (beyond Core's own list, build/Core/GlobalUsings.cs, which EsWeb also compiles)
// that 006's files use without naming them (the parts come from a build that imported them for every
// file). One line each; keep them sorted.
global using ClESRule;
global using CLDBCommon;
global using createdb20;
global using DataModel;
global using ESBasePrint20;
