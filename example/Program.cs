using System;
using InteropNPOI;

// Lo que hace un cliente COM: dotnet run --project example -- BOOK.xlsx [NAME VALUE]
IExcel excel = new Excel();
excel.Open(args[0]);

if (args.Length == 3)
{
    excel.SetValueByNamedRangeName(args[1], args[2]);
    excel.Save();
}

for (int i = 1; i <= excel.GetNumberOfRangeNames(); i++)
{
    string name = excel.GetRangeNameAt(i);
    Console.WriteLine($"{name} = {excel.GetValueRangeName(name)}");
}

excel.Close();
