// Stand-in for NPlot's exception class, which Program.Main catches; NPlot itself is not served.
using System;

namespace NPlot
{
    public class NPlotException : Exception
    {
    }
}
