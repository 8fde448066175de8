// Host example: plays Revit's part for the add-ins (not Revit).
public static class Program
{
    public static int Main(string[] args) => 0;
}
