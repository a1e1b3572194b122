namespace SELRETOR.SFConverter
{
    /// <summary>
    /// The outcome of a conversion, as Converter.Run classifies it.
    /// </summary>
    public enum ResultType
    {
        ProcessError,
        SuccessRuby,
        SuccessRubyAndTestData,
        RubyError,
        ValidationError
    }
}
