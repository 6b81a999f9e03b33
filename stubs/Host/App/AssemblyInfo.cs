// The stand-in environment's assembly attributes: the tests reach its object manager and archive.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ImagePool.Tests")]
