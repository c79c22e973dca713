package app;

public class Other
{
    public static String read(String path)
    {
        return new com.acme.io.Reader(path).read();
    }
}
