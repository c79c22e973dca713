package com.acme.util;

public class Strings
{
    public static String upper(String s)
    {
        return Helper.trim(s.toUpperCase());
    }
}
