/*
 * Runs a payment dialog. It creates or reuses an order for each pay channel with the payment
 * service, shows the order's QR code, and polls the order every five seconds. Once the server
 * reports that the order can issue a license, it requests a license bound to this device and
 * closes with DialogResult true. Order state lives in _orderSessions, keyed by channel. Server
 * actions go through RunBusyAsync, and the poll tick skips while the shared _isBusy flag is set.
 * Expired or timed-out orders are replaced automatically.
 */
#pragma warning disable IDE0060, CS8602
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PaymentService.Contracts;
using PaymentService.Contracts.Licenses;
using PaymentService.Contracts.Payments;
using QRCoder;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.Views
{
    public partial class PaymentWindow : Window
    {
        /// <summary>
        /// Channel codes sent as PayChannel and used as keys in _orderSessions; GetSelectedChannel
        /// maps the radio buttons onto exactly these two values.
        /// </summary>
        private const string WechatChannel = "WECHAT_NATIVE";
        private const string AlipayChannel = "ALIPAY_QR";

        private readonly PaymentClientSettings _settings;
        private readonly IDeviceFingerprintService _deviceFingerprintService;
        private readonly IChannelAttributionService _channelAttributionService;
        private readonly DispatcherTimer _pollTimer;
        private readonly string _deviceId;
        private readonly string _machineCode;
        /// <summary>
        /// Holds one cached order per channel, so switching back to a channel reuses its QR code
        /// while that order can still be paid; keys compare ignoring case.
        /// </summary>
        private readonly Dictionary<string, PaymentOrderSession> _orderSessions = 
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only by RunBusyAsync while a server action runs; the poll tick and channel switches
        /// skip their work while it is true.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Stays false until Loaded, so radio-button Checked events raised during construction do
        /// not create orders.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Keeps a second expired-order refresh from starting while one is already running.
        /// </summary>
        private bool _isAutoRefreshing;

        public PaymentWindow(
            PaymentClientSettings settings,
            IDeviceFingerprintService deviceFingerprintService,
            IChannelAttributionService channelAttributionService,
            string currentLicenseKey)
        {
            InitializeComponent();

            _settings = settings;
            _deviceFingerprintService = deviceFingerprintService;
            _channelAttributionService = channelAttributionService;
            // Read once here; the same device id and machine code go into every create-order and
            // issue-license request.
            _deviceId = deviceFingerprintService.GetDeviceId();
            _machineCode = deviceFingerprintService.GetMachineCode();
            ActivatedLicenseKey = currentLicenseKey;

            // The timer first starts after an order is shown and stops when a license is issued or
            // the window closes.
            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _pollTimer.Tick += PollTimer_Tick;

            ProductNameTextBlock.Text = "官方正版授权 · 安全可靠";
            SkuNameTextBlock.Text = "买断授权，无订阅，无年费";
            // An empty or whitespace key selects the first-purchase text; any other value shows
            // the notice that the device license is invalid.
            IntroTextBlock.Text = string.IsNullOrWhiteSpace(currentLicenseKey)
                ? "专业修复 DLL 文件问题"
                : "检测到当前设备授权无效，请重新完成付款后继续使用";

            // Checks the preferred radio button before Loaded; since _isLoaded is still false,
            // PayChannel_Checked ignores this and the first order is created in
            // PaymentWindow_Loaded.
            ApplySelectedChannel(_settings.PreferredChannel);

            Loaded += PaymentWindow_Loaded;
            Closed += PaymentWindow_Closed;
        }

        /// <summary>
        /// Null until a license is issued; set from the issue-license response just before the
        /// window closes with DialogResult true.
        /// </summary>
        public string? ActivatedLicenseKey { get; private set; }

        private async void PaymentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            // The flag is set first so that channel changes from now on are handled.
            await EnsureOrderForSelectedChannelAsync(forceRefresh: false);
        }

        private void PaymentWindow_Closed(object? sender, EventArgs e)
        {
            // Stopping here keeps ticks from running against a closed window.
            _pollTimer.Stop();
        }

        private async void PollTimer_Tick(object? sender, EventArgs e)
        {
            // Skipping busy ticks avoids server calls that overlap a create or issue action
            // already in flight.
            if (_isBusy)
            {
                return;
            }

            try
            {
                var selectedChannel = GetSelectedChannel();
                var order = await GetCurrentOrderAsync(selectedChannel);
                // Null means there is no cached session or the order number is blank for this
                // channel, so a new order is forced instead of polled.
                if (order == null)
                {
                    await EnsureOrderForSelectedChannelAsync(forceRefresh: true);
                    return;
                }

                ApplyOrderState(selectedChannel, order);
                // Proceeds only when the refreshed order reports CanIssueLicense; on success the
                // window closes.
                await TryIssueLicenseAsync(order);
            }
            catch (Exception ex)
            {
                // Polling failures are only logged, and the next tick tries again.
                Serilog.Log.Warning(ex, "Payment order polling failed");
            }
        }

        private async void PayChannel_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored before load and while busy; the radio buttons are also disabled during busy
            // actions.
            if (!_isLoaded || _isBusy)
            {
                return;
            }

            await EnsureOrderForSelectedChannelAsync(forceRefresh: false);
        }

        private async Task EnsureOrderForSelectedChannelAsync(bool forceRefresh)
        {
            // The action name appears in the logs, the status text and the error dialog title.
            var actionName = forceRefresh ? "刷新支付二维码" : "生成支付二维码";

            await RunBusyAsync(actionName, async () =>
            {
                var selectedChannel = GetSelectedChannel();
                // Reuses the cached session unless it is forced or no longer payable, otherwise
                // creates a new order; a forced refresh always creates one.
                var session = await GetReusableSessionAsync(selectedChannel, forceRefresh);
                if (session == null)
                {
                    session = await CreateOrderSessionAsync(selectedChannel);
                }

                ShowSession(selectedChannel, session);
                // Inside RunBusyAsync _isBusy is already true, so for a paid order this nested
                // call returns without issuing, and issuance happens on a later poll tick.
                await TryIssueLicenseAsync(session.Order);
                // Polling begins once a QR code is on screen.
                _pollTimer.Start();
            });
        }

        private async Task<PaymentOrderSession?> GetReusableSessionAsync(
            string channel,
            bool forceRefresh)
        {
            // A forced refresh, or no cached order, tells the caller to create one.
            if (forceRefresh || !_orderSessions.TryGetValue(channel, out var session))
            {
                return null;
            }

            // Checking the cached state first avoids a server query for an order already known to
            // be expired or timed out.
            if (!session.CanContinuePay())
            {
                return null;
            }

            // Refreshes from the server. The result is null only when the cached order number is
            // blank, and then the cached session is returned unchanged.
            var latestOrder = await GetCurrentOrderAsync(channel);
            if (latestOrder == null)
            {
                return session;
            }

            session.Order = latestOrder;
            _orderSessions[channel] = session;
            // Re-checks against the server state; for example, a server status of "Timeout" now
            // yields null, which leads to a new order.
            return session.CanContinuePay() ? session : null;
        }

        private async Task<PaymentOrderSession> CreateOrderSessionAsync(string selectedChannel)
        {
            // Creates a new client for each call and disposes it when the method returns.
            using var client = new PaymentServiceClient(
                _settings,
                _deviceFingerprintService,
                _channelAttributionService);
            // The client order number is "VCRF-" plus the current Unix milliseconds; for example,
            // 1234 ms gives "VCRF-1234".
            var createResult = await client.CreateOrderAsync(new CreateOrderRequest
            {
                ClientOrderNo = $"VCRF-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                ProductCode = _settings.ProductCode,
                SkuCode = _settings.SkuCode,
                SourceChannelCode = _channelAttributionService.GetChannelCode(),
                DeviceId = _deviceId,
                MachineCode = _machineCode,
                PayChannel = selectedChannel,
                BuyerSubject = $"{_settings.ProductName} - {_settings.SkuName}"
            });

            var session = PaymentOrderSession.FromCreateResult(createResult);
            // Replaces any earlier session for this channel.
            _orderSessions[selectedChannel] = session;
            Serilog.Log.Information(
                "Payment order created: {OrderNo}, channel: {PayChannel}",
                createResult.OrderNo,
                createResult.PayChannel);
            return session;
        }

        private async Task<QueryOrderResult?> GetCurrentOrderAsync(string channel)
        {
            // Returns null without a network call when there is nothing to query.
            if (!_orderSessions.TryGetValue(channel, out var session) ||
                string.IsNullOrWhiteSpace(session.Order.OrderNo))
            {
                return null;
            }

            using var client = new PaymentServiceClient(
                _settings,
                _deviceFingerprintService,
                _channelAttributionService);
            var result = await client.GetOrderAsync(session.Order.OrderNo);
            // Updates the cached session in place, so later reuse checks see the server's status,
            // expiry and QR content.
            session.Order = result;
            _orderSessions[channel] = session;
            return result;
        }

        private void ShowSession(string channel, PaymentOrderSession session)
        {
            // The price comes from the order amount, with FormatAmount's fallback for non-positive
            // values.
            PriceTextBlock.Text = FormatAmount(session.Order.Amount);
            UpdateChannelTexts(channel);
            ApplyOrderState(channel, session.Order);
        }

        private void ApplyOrderState(string channel, QueryOrderResult order)
        {
            // When the order has no QR content, the text box keeps its earlier text while the
            // image falls back to the placeholder.
            if (!string.IsNullOrWhiteSpace(order.QrContent))
            {
                QrContentTextBox.Text = order.QrContent;
                
                // 渲染二维码
                RenderQr(order.QrContent);
            }
            else
            {
                RenderQr(null);
            }

            // Payment is confirmed: only the status text changes here, and the license request is
            // made by TryIssueLicenseAsync.
            if (order.CanIssueLicense)
            {
                StatusTextBlock.Text = "支付已确认，正在完成设备授权...";
                return;
            }

            // A "Timeout" status or a server flag saying payment cannot continue both start an
            // automatic new order.
            if (order.Status.Equals("Timeout", StringComparison.OrdinalIgnoreCase) ||
                !order.CanContinuePay)
            {
                StatusTextBlock.Text = "当前二维码已超时，正在自动刷新...";
                QrHintTextBlock.Text = "订单超时后会自动刷新二维码";
                // Not awaited, so this method returns at once; the refresh guards itself against
                // re-entry and channel changes.
                _ = AutoRefreshExpiredOrderAsync(channel);
                return;
            }

            StatusTextBlock.Text = channel == AlipayChannel
                ? "请使用支付宝扫码完成支付"
                : "请使用微信扫码完成支付";
        }

        private async Task AutoRefreshExpiredOrderAsync(string channel)
        {
            // Skips when a refresh is already running or the user has switched to another channel
            // since the expired order was shown.
            if (_isAutoRefreshing ||
                !string.Equals(channel, GetSelectedChannel(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                _isAutoRefreshing = true;
                // Dropping the cached session makes GetCurrentOrderAsync return null for this
                // channel until a new order exists.
                _orderSessions.Remove(channel);
                await EnsureOrderForSelectedChannelAsync(forceRefresh: true);
            }
            finally
            {
                // Cleared in finally so that a failed refresh does not block later ones.
                _isAutoRefreshing = false;
            }
        }

        private async Task TryIssueLicenseAsync(QueryOrderResult order)
        {
            // Unpaid orders return at once without entering RunBusyAsync.
            if (!order.CanIssueLicense)
            {
                return;
            }

            await RunBusyAsync("完成设备授权", async () =>
            {
                using var client = new PaymentServiceClient(
                    _settings,
                    _deviceFingerprintService,
                    _channelAttributionService);
                var result = await client.IssueLicenseAsync(new IssueLicenseRequest
                {
                    OrderNo = order.OrderNo,
                    DeviceId = _deviceId,
                    MachineCode = _machineCode
                });

                // Stores the key and stops polling before DialogResult is set; setting
                // DialogResult works only on a window opened with ShowDialog.
                ActivatedLicenseKey = result.LicenseKey;
                _pollTimer.Stop();
                DialogResult = true;
                Close();
            });
        }

        private async Task RunBusyAsync(string actionName, Func<Task> action)
        {
            // A call made while another action runs returns without running its action and without
            // showing any message.
            if (_isBusy)
            {
                return;
            }

            _isBusy = true;
            // The channel buttons stay disabled for the whole action, so the selection cannot
            // change partway through.
            SetPaymentOptionsEnabled(false);

            try
            {
                await action();
            }
            catch (PaymentApiException ex)
            {
                // Service errors are logged as warnings and other exceptions as errors; both set
                // the status text and show the exception message in a modal box, and neither is
                // rethrown.
                Serilog.Log.Warning(ex, "{ActionName} failed", actionName);
                StatusTextBlock.Text = actionName + "失败，请稍后重试";
                MessageBox.Show(this, ex.Message, actionName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "{ActionName} failed", actionName);
                StatusTextBlock.Text = actionName + "失败，请稍后重试";
                MessageBox.Show(this, ex.Message, actionName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always restored, including after a failed action.
                _isBusy = false;
                SetPaymentOptionsEnabled(true);
            }
        }

        private void SetPaymentOptionsEnabled(bool enabled)
        {
            WechatRadioButton.IsEnabled = enabled;
            AlipayRadioButton.IsEnabled = enabled;
        }

        private string GetSelectedChannel()
        {
            // Anything other than an explicitly checked Alipay button, including a null IsChecked,
            // maps to WeChat.
            return AlipayRadioButton.IsChecked == true ? AlipayChannel : WechatChannel;
        }

        private void ApplySelectedChannel(string? channel)
        {
            // A null or unknown preferred channel falls back to WeChat.
            if (string.Equals(channel, AlipayChannel, StringComparison.OrdinalIgnoreCase))
            {
                AlipayRadioButton.IsChecked = true;
                UpdateChannelTexts(AlipayChannel);
                return;
            }

            WechatRadioButton.IsChecked = true;
            UpdateChannelTexts(WechatChannel);
        }

        private void UpdateChannelTexts(string channel)
        {
            ChannelTitleTextBlock.Text = "选择支付方式";
            QrHintTextBlock.Text = channel == AlipayChannel
                ? "请使用支付宝扫码完成支付"
                : "请使用微信扫码完成支付";
        }

        private void RenderQr(string? qrContent)
        {
            // Empty content clears the image and shows the placeholder.
            if (string.IsNullOrWhiteSpace(qrContent))
            {
                QrImage.Source = null;
                QrPlaceholderPanel.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                using var qrGenerator = new QRCodeGenerator();
                // Uses error-correction level Q; GetGraphic(20) draws 20 pixels per module.
                using var qrCodeData = qrGenerator.CreateQrCode(
                    qrContent,
                    QRCodeGenerator.ECCLevel.Q);
                var qrCode = new PngByteQRCode(qrCodeData);
                var pngBytes = qrCode.GetGraphic(20);
                using var stream = new MemoryStream(pngBytes);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is why the using-scoped
                // stream may be disposed afterwards; Freeze makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();

                QrImage.Source = bitmap;
                QrPlaceholderPanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // A rendering error leaves the placeholder visible instead of failing the window.
                Serilog.Log.Warning(ex, "Failed to render QR content");
                QrImage.Source = null;
                QrPlaceholderPanel.Visibility = Visibility.Visible;
            }
        }

        private static string FormatAmount(decimal amount)
        {
            // Zero or negative amounts show a fixed fallback price text.
            if (amount <= 0)
            {
                return "39.9";
            }

            // Drops trailing zeros and keeps at most two decimals, with invariant culture so the
            // separator is always a dot: 39.90m becomes "39.9" and 40m becomes "40".
            return amount.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps the latest known order for one channel; Order is replaced on each server query.
        /// </summary>
        private sealed class PaymentOrderSession
        {
            public QueryOrderResult Order { get; set; } = new();

            /// <summary>
            /// Returns true for an order ready for licensing, so a paid session is kept. A passed
            /// ExpireTime or a "Timeout" status gives false. Otherwise a blank status, the server's
            /// CanContinuePay flag or the status "Created" gives true. For example, status "Paid"
            /// with both flags false returns false.
            /// </summary>
            public bool CanContinuePay()
            {
                if (Order.CanIssueLicense)
                {
                    return true;
                }

                // ExpireTime is compared against the local clock.
                if (Order.ExpireTime.HasValue && Order.ExpireTime.Value <= DateTimeOffset.Now)
                {
                    return false;
                }

                return !string.Equals(Order.Status, "Timeout", StringComparison.OrdinalIgnoreCase) &&
                       (string.IsNullOrWhiteSpace(Order.Status) ||
                        Order.CanContinuePay ||
                        Order.Status.Equals("Created", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Builds a query-shaped order from the create response, with CanContinuePay true and
            /// CanIssueLicense false, so a new order counts as payable until the first server query
            /// says otherwise.
            /// </summary>
            public static PaymentOrderSession FromCreateResult(CreateOrderResult result)
            {
                return new PaymentOrderSession
                {
                    Order = new QueryOrderResult
                    {
                        OrderNo = result.OrderNo,
                        Amount = result.Amount,
                        PayMethod = result.PayMethod,
                        PayChannel = result.PayChannel,
                        Status = result.Status,
                        QrContent = result.QrContent,
                        QrCodeUrl = result.QrCodeUrl,
                        ChannelOrderNo = result.ChannelOrderNo,
                        ExpireTime = result.ExpireTime,
                        CanContinuePay = true,
                        CanIssueLicense = false
                    }
                };
            }
        }
    }
}
