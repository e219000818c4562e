// The web tests set up the local store an opened case leaves (WebContentHelper), as the case open does behind its permit.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
