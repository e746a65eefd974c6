namespace ZalnoRix;

/// <summary>
/// Turns a validated response into its value; it must finish reading the body before returning.
/// </summary>
internal delegate Task<T> AsyncHttpResponseHandler<T>(HttpResponseMessage response);
