/*
 * Wraps a payload together with a status that starts as "ok".
 */
namespace HCCAPI
{
    public class DataResult<T>
    {
        public string status = "ok";
        public T data;

        public DataResult(T data)
        {
            this.data = data;
        }
    }
}
