module app
{
    requires library;
    exports app;
}
