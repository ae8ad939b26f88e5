/*
 * Solves a small production model and prints its results. A list of products is bound as
 * "products" for the model's "dotnetraw:" reads, and the model file beside the executable is
 * compiled and run with HOURS set to 60. It then prints the model's captured output, the status
 * and objective, the "make" solution value for each product name, and the activity of the "Time"
 * constraint.
 */
using System.IO;
using Mosel;

class Product
{
    public string Name;
    public double Profit;
    public double Hours;
}

class Program
{
    static void Main()
    {
        using (XPRM xprm = XPRM.Init())
        {
            // The data the model reads through "dotnetraw:".
            var products = new List<Product>
            {
                new Product { Name = "chairs", Profit = 12, Hours = 3 },
                new Product { Name = "tables", Profit = 30, Hours = 8 },
                new Product { Name = "shelves", Profit = 9, Hours = 2 },
            };
            // The binding has to exist before Run, because the model looks the name up while
            // reading its data.
            xprm.Bind("products", products);

            XPRMModel model = xprm.CompileAndLoad(Path.Combine(AppContext.BaseDirectory, "production.mos"));
            StringWriter output = new StringWriter();
            model.SetDefaultStream(XPRMStreamType.F_OUTPUT, output);
            model.SetExecParam("HOURS", 60);
            model.Run();

            Console.Write("Model says: " + output);
            Console.WriteLine("Status: " + model.ProblemStatus + ", objective " + model.ObjectiveValue);
            XPRMArray make = ((XPRMValue)model.FindIdentifier("make")).AsArray();
            foreach (Product p in products)
                Console.WriteLine("  make {0,-8} {1,6:0.##}", p.Name, make.GetValue(p.Name).AsMPVar().Solution);
            Console.WriteLine("Hours used: " + ((XPRMValue)model.FindIdentifier("Time")).AsLinCtr().Activity);
        }
    }
}
