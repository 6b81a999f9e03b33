// The tests reach the stand-in environment's services (object manager, language models) directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ImagePool.Tests")]
