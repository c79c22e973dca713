package com.acme.util;

public class Deep
{
    public static String trim(String s)
    {
        return s.trim();
    }
}
