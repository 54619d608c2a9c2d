// The app's name for a failed payment API call is the payment client's own exception.
global using PaymentApiException = PaymentClient.CSharp.ApiException;
