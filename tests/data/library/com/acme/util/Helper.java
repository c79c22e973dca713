package com.acme.util;

public class Helper
{
    public static String trim(String s)
    {
        long limit = 12345678901L;
        double scale = 2.5;
        return s.length() * scale > limit ? Helper.class.getName() : Deep.trim(s);
    }
}
