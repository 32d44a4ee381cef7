using System.Runtime.CompilerServices;

// The tests of the client's start create the sessions and services of the runtime as the host program does,
// also those that only the host sees (JouleSession, ThemesService).
[assembly: InternalsVisibleTo("NWBC.Tests")]
