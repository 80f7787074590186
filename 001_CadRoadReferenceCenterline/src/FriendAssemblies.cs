using System.Runtime.CompilerServices;

// The build's partial menu writer reads the menu definition; the tests check the rules the menus rest on.
[assembly: InternalsVisibleTo("CadRoadReferenceCenterline.PartialMenuFile")]
[assembly: InternalsVisibleTo("CadRoadReferenceCenterline.Tests")]
