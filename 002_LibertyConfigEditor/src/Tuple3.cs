/*
 * Holds three values of one type; unlike System.Tuple its parts have setters, and the interval
 * entry stores its triples this way.
 */
namespace LibertyConfigEditor
{
    public class Tuple3<T>
    {

        public Tuple3(T first, T second, T third)
        {
            First = first;
            Second = second;
            Third = third;
        }

        public T First { get; set; }
        public T Second { get; set; }
        public T Third { get; set; }
    }
}
