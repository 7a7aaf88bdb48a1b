/*
 * Gives MainWindow one shared log4net logger named after its type.
 */
namespace ExSignRules
{
    public partial class MainWindow
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MainWindow));
    }
}
