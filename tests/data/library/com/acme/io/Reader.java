package com.acme.io;

public class Reader
{
    private final String path;

    public Reader(String path)
    {
        this.path = path;
    }

    public String read()
    {
        return com.acme.util.Helper.trim(path);
    }
}
