package app;

public class Main
{
    public static void main(String[] args)
    {
        System.out.println(com.acme.util.Strings.upper(args[0]));
    }
}
