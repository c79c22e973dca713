package com.acme.util;

public class Unused
{
}
