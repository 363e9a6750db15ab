namespace HCCAPI
{
    public class d<T>
    {
        public string status = "ok";
        public T data;

        public d(T data)
        {
            this.data = data;
        }
    }
}
