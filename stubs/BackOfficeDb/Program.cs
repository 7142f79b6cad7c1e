// Stand-in for the back-office program: `dotnet run --project stubs/BackOfficeDb -- <path>` makes
// its shared SQLite database, with demo rows, at <path>.
using LordeVio.Stubs;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/BackOfficeDb -- <path to .db>");
    return 2;
}

var path = Path.GetFullPath(args[0]);
BackOfficeDemoDb.Create(path);
Console.WriteLine($"Back-office database made: {path}");
Console.WriteLine($"Point lordevio.ini at it:  [Database]  Path={path}");
return 0;
