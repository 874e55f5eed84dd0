/*
 * Carries the name, full file path and folder of a solution or project.
 */
namespace VSEncoder
{
    public class SolutionHighLevelItem
    {
        public string Name { get; set; }
        public string FileFullPath { get; set; }
        public string FilePath { get; set; }
    }
}
