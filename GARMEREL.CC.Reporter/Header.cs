/*
 * Simple name and value pair that carries one HTTP request header.
 */
namespace GARMEREL.CC.Reporter
{
    public class Header
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
