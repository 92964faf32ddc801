/*
 * Pairs an identifier of type T with a name.
 */
namespace TaltaTor.RevitAddin.ParseRfaTemp.Dtos
{
    public class IdName<T>
    {
        public T Id { get; set; }
        public string Name { get; set; }
    }
}
