using System.Runtime.CompilerServices;

// The tests reach the update engine's download-and-verify step without its dialogs.
[assembly: InternalsVisibleTo("IxveLor.Tests")]
