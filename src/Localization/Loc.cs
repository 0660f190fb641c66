/*
 * Keeps one shared current language code, checked against a fixed in-memory table of translations,
 * and serves UI text strings by key through the indexer. Reads go current language first, then
 * English, then the raw key. Changing the language goes through Language, which SelectedLanguage
 * also calls. Language writes the new code to Preferences and then raises PropertyChanged with an
 * empty name, so every binding on the instance re-reads its value. The constructor only reads the
 * stored code and does not write it back or raise the event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MT4Platform.Mobile.Localization;

/// <summary>
/// Very small runtime localization layer (en/es/ru/zh/ar).
/// Bind with {Binding [auth.login], Source={x:Static loc:Loc.Instance}};
/// selection persists in Preferences under "lang" and broadcasts a change so every
/// open page re-renders immediately (no restart needed).
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Stays null until Instance is first read; the constructor is private, so Instance is the only
    /// way to get an object.
    /// </summary>
    private static Loc? _instance;
    /// <summary>
    /// The first read creates the object, which loads the saved language in its constructor; every
    /// later read returns that same object. So the stored preference is read once, and after that
    /// only the Language setter changes the language.
    /// </summary>
    public static Loc Instance => _instance ??= new Loc();

    /// <summary>
    /// Raised only by the Language setter, and only when the effective language changes. The event
    /// name is always empty, so handlers cannot tell which property changed and must refresh
    /// everything bound to this instance.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Drives the language picker. Each Code must also be a top-level key in _translations; if it
    /// is not, selecting it makes the Language setter fall back to "en". Index 0 (English) is also
    /// the fallback that SelectedLanguage returns.
    /// </summary>
    public IReadOnlyList<LanguageOption> AvailableLanguages { get; } =
    [
        new("en", "English"),
        new("es", "Español"),
        new("ru", "Русский"),
        new("zh", "中文"),
        new("ar", "العربية"),
    ];

    /// <summary>
    /// Always holds a code that exists in _translations. Both the constructor and the setter fall
    /// back to "en" before assigning, so the indexer's first lookup always finds a dictionary.
    /// </summary>
    private string _language;
    /// <summary>
    /// The codes it accepts are the top-level keys of _translations, not the AvailableLanguages
    /// list.
    /// </summary>
    public string Language
    {
        get => _language;
        // Steps run in this order: check the code, return early if unchanged, store the field,
        // save to Preferences, then notify. Handlers run after the field is set, so any re-read of
        // the indexer during notification already returns text in the new language.
        set
        {
            // An unknown code such as "fr" becomes "en" instead of being rejected. A null value
            // makes Dictionary.ContainsKey throw ArgumentNullException.
            var next = _translations.ContainsKey(value) ? value : "en";
            // Setting the same language again, or any unknown code while already on English, does
            // not write Preferences and does not raise the event. This keeps two-way bindings from
            // looping.
            if (_language == next) return;
            _language = next;
            // Saves under the same "lang" key that the constructor reads, so the choice is
            // restored the next time Instance is created.
            Preferences.Set("lang", next);
            // An empty property name tells bindings that all properties changed. That refreshes
            // every indexer binding such as [auth.login], and also Language and SelectedLanguage,
            // with a single event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>
    /// Wraps Language as a LanguageOption so a picker can bind its selected item directly. It holds
    /// no state of its own.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        // Matches on Code only. Because _language is always a valid table key and every table key
        // has an option, the match normally succeeds; the ?? only covers an option list that no
        // longer matches the table.
        get => AvailableLanguages.FirstOrDefault(l => l.Code == _language) ?? AvailableLanguages[0];
        // A null value is ignored, so clearing the picker's selection leaves the language
        // unchanged. Any other value goes through the Language setter with all of its checks and
        // the notification.
        set { if (value != null) Language = value.Code; }
    }

    /// <summary>
    /// Reads the saved language directly instead of calling the setter. Startup therefore does not
    /// rewrite Preferences or raise PropertyChanged.
    /// </summary>
    private Loc()
    {
        // When nothing has been saved yet, Preferences returns the default "en".
        var initial = Preferences.Get("lang", "en");
        // A stored code that is no longer in the table, for example "de", is replaced with "en" in
        // memory. The stored value itself stays as it is until the setter runs.
        _language = _translations.ContainsKey(initial) ? initial : "en";
    }

    /// <summary>
    /// Never returns null. If a key has no entry, the binding shows the key text itself, which
    /// makes missing entries visible on screen.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // First lookup is in the current language's dictionary. A null key makes
            // Dictionary.TryGetValue throw ArgumentNullException here.
            if (_translations.TryGetValue(_language, out var dict) && dict.TryGetValue(key, out var v))
                return v;
            // English is the fallback. Example: with Language = "es", the key "close.title" is not
            // in the Spanish dictionary, so this returns "Close Position". The same happens for
            // "common.cancel", which only English has.
            if (_translations.TryGetValue("en", out var en) && en.TryGetValue(key, out var ev))
                return ev;
            // Last resort: an unknown key such as "foo.bar" returns "foo.bar" in every language.
            return key;
        }
    }

    /// <summary>
    /// Value-based record, so two options with the same Code and Name compare as equal.
    /// </summary>
    public sealed record LanguageOption(string Code, string Name)
    {
        /// <summary>
        /// Returns the native-language name, so a picker that shows items through ToString lists
        /// "Español", "中文" and so on without a display binding.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Outer key is a language code; its key set decides which codes Language accepts. Only "en"
    /// has every key. The other four stop at "order.close" and have none of the "close.*" keys or
    /// "common.cancel", so those labels show in English through the indexer's fallback.
    /// "close.remainderHint" contains a {0} placeholder, and the indexer returns it unformatted, so
    /// the caller must fill it in.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _translations = new()
    {
        ["en"] = new Dictionary<string, string>
        {
            ["auth.login"] = "Login",
            ["auth.password"] = "Password",
            ["auth.server"] = "Server",
            ["auth.signIn"] = "Sign in",
            ["auth.signingIn"] = "Signing in…",
            ["auth.invalid"] = "Invalid account or password",
            ["login.brokerStep"] = "Broker",
            ["login.serverStep"] = "Server",
            ["login.signInStep"] = "Sign in",
            ["login.searchBrokers"] = "Search brokers…",
            ["common.search"] = "Search",
            ["login.chooseServer"] = "Choose a server",
            ["login.accountNumber"] = "Account Number",
            ["login.accountNumberPh"] = "Account number",
            ["login.authCode"] = "Authenticator code",
            ["login.authCodePh"] = "6-digit code",
            ["login.enableBiometric"] = "Enable biometric sign-in next time",
            ["login.biometricSignIn"] = "🔒 Sign in with biometric",
            ["common.back"] = "← Back",
            ["common.language"] = "Language",
            ["nav.marketWatch"] = "Market Watch",
            ["tab.quotes"] = "Quotes",
            ["tab.trades"] = "Trades",
            ["tab.account"] = "Account",
            ["tab.news"] = "News",
            ["tab.alerts"] = "Alerts",
            ["tab.funds"] = "Funds",
            ["tab.stats"] = "Stats",
            ["tab.test"] = "Test",
            ["terminal.tabTrade"] = "Trade",
            ["terminal.tabHistory"] = "History",
            ["trades.openPositions"] = "Open Positions",
            ["marketWatch.search"] = "Search symbol…",
            ["marketWatch.symbol"] = "Symbol",
            ["marketWatch.bid"] = "Bid",
            ["marketWatch.ask"] = "Ask",
            ["marketWatch.spread"] = "Spread",
            ["marketWatch.loading"] = "Loading symbols…",
            ["terminal.balance"] = "Balance",
            ["terminal.equity"] = "Equity",
            ["terminal.margin"] = "Margin",
            ["terminal.freeMargin"] = "Free Margin",
            ["account.leverage"] = "Leverage",
            ["account.openPnl"] = "Open P&L",
            ["terminal.noPositions"] = "No open positions",
            ["trades.getStarted"] = "Place a trade to get started",
            ["app.logout"] = "Logout",
            ["order.new"] = "New Order",
            ["order.buy"] = "Buy",
            ["order.sell"] = "Sell",
            ["order.symbol"] = "Symbol",
            ["order.volume"] = "Lots",
            ["order.type"] = "Order type",
            ["order.price"] = "Price",
            ["order.stopLoss"] = "Stop Loss",
            ["order.takeProfit"] = "Take Profit",
            ["order.liveQuote"] = "Live quote",
            ["order.close"] = "Close",
            ["close.title"] = "Close Position",
            ["close.lots"] = "lots",
            ["close.lotsToClose"] = "Lots to close",
            ["close.all"] = "All",
            ["close.remainderHint"] = "Remaining {0} lots stays open",
            ["close.confirmFull"] = "Close",
            ["close.confirmPartial"] = "Partial Close",
            ["common.cancel"] = "Cancel",
        },
        ["es"] = new Dictionary<string, string>
        {
            ["auth.login"] = "Usuario",
            ["auth.password"] = "Contraseña",
            ["auth.server"] = "Servidor",
            ["auth.signIn"] = "Iniciar sesión",
            ["auth.signingIn"] = "Iniciando sesión…",
            ["auth.invalid"] = "Cuenta o contraseña no válida",
            ["login.brokerStep"] = "Bróker",
            ["login.serverStep"] = "Servidor",
            ["login.signInStep"] = "Iniciar sesión",
            ["login.searchBrokers"] = "Buscar brókers…",
            ["common.search"] = "Buscar",
            ["login.chooseServer"] = "Elige un servidor",
            ["login.accountNumber"] = "Número de cuenta",
            ["login.accountNumberPh"] = "Número de cuenta",
            ["login.authCode"] = "Código de autenticación",
            ["login.authCodePh"] = "Código de 6 dígitos",
            ["login.enableBiometric"] = "Activar inicio biométrico la próxima vez",
            ["login.biometricSignIn"] = "🔒 Iniciar sesión con biometría",
            ["common.back"] = "← Atrás",
            ["common.language"] = "Idioma",
            ["nav.marketWatch"] = "Observación del mercado",
            ["tab.quotes"] = "Cotizaciones",
            ["tab.trades"] = "Operaciones",
            ["tab.account"] = "Cuenta",
            ["tab.news"] = "Noticias",
            ["tab.alerts"] = "Alertas",
            ["tab.funds"] = "Fondos",
            ["tab.stats"] = "Estadísticas",
            ["tab.test"] = "Prueba",
            ["terminal.tabTrade"] = "Operaciones",
            ["terminal.tabHistory"] = "Historial",
            ["trades.openPositions"] = "Posiciones abiertas",
            ["marketWatch.search"] = "Buscar símbolo…",
            ["marketWatch.symbol"] = "Símbolo",
            ["marketWatch.bid"] = "Bid",
            ["marketWatch.ask"] = "Ask",
            ["marketWatch.spread"] = "Spread",
            ["marketWatch.loading"] = "Cargando símbolos…",
            ["terminal.balance"] = "Balance",
            ["terminal.equity"] = "Patrimonio",
            ["terminal.margin"] = "Margen",
            ["terminal.freeMargin"] = "Margen libre",
            ["account.leverage"] = "Apalancamiento",
            ["account.openPnl"] = "P&G abierto",
            ["terminal.noPositions"] = "Sin posiciones abiertas",
            ["trades.getStarted"] = "Realice una operación para comenzar",
            ["app.logout"] = "Cerrar sesión",
            ["order.new"] = "Nueva Orden",
            ["order.buy"] = "Comprar",
            ["order.sell"] = "Vender",
            ["order.symbol"] = "Símbolo",
            ["order.volume"] = "Lotes",
            ["order.type"] = "Tipo de orden",
            ["order.price"] = "Precio",
            ["order.stopLoss"] = "Stop Loss",
            ["order.takeProfit"] = "Take Profit",
            ["order.liveQuote"] = "Cotización en vivo",
            ["order.close"] = "Cerrar",
        },
        ["ru"] = new Dictionary<string, string>
        {
            ["auth.login"] = "Логин",
            ["auth.password"] = "Пароль",
            ["auth.server"] = "Сервер",
            ["auth.signIn"] = "Войти",
            ["auth.signingIn"] = "Вход…",
            ["auth.invalid"] = "Неверный логин или пароль",
            ["login.brokerStep"] = "Брокер",
            ["login.serverStep"] = "Сервер",
            ["login.signInStep"] = "Войти",
            ["login.searchBrokers"] = "Поиск брокеров…",
            ["common.search"] = "Поиск",
            ["login.chooseServer"] = "Выберите сервер",
            ["login.accountNumber"] = "Номер счёта",
            ["login.accountNumberPh"] = "Номер счёта",
            ["login.authCode"] = "Код аутентификатора",
            ["login.authCodePh"] = "6-значный код",
            ["login.enableBiometric"] = "Включить биометрический вход в след. раз",
            ["login.biometricSignIn"] = "🔒 Войти с биометрией",
            ["common.back"] = "← Назад",
            ["common.language"] = "Язык",
            ["nav.marketWatch"] = "Обзор рынка",
            ["tab.quotes"] = "Котировки",
            ["tab.trades"] = "Сделки",
            ["tab.account"] = "Счёт",
            ["tab.news"] = "Новости",
            ["tab.alerts"] = "Уведомления",
            ["tab.funds"] = "Средства",
            ["tab.stats"] = "Статистика",
            ["tab.test"] = "Тест",
            ["terminal.tabTrade"] = "Торговля",
            ["terminal.tabHistory"] = "История",
            ["trades.openPositions"] = "Открытые позиции",
            ["marketWatch.search"] = "Поиск символа…",
            ["marketWatch.symbol"] = "Символ",
            ["marketWatch.bid"] = "Bid",
            ["marketWatch.ask"] = "Ask",
            ["marketWatch.spread"] = "Спред",
            ["marketWatch.loading"] = "Загрузка символов…",
            ["terminal.balance"] = "Баланс",
            ["terminal.equity"] = "Средства",
            ["terminal.margin"] = "Маржа",
            ["terminal.freeMargin"] = "Своб. маржа",
            ["account.leverage"] = "Кредитное плечо",
            ["account.openPnl"] = "Открытый P&L",
            ["terminal.noPositions"] = "Нет открытых позиций",
            ["trades.getStarted"] = "Откройте сделку, чтобы начать",
            ["app.logout"] = "Выйти",
            ["order.new"] = "Новый ордер",
            ["order.buy"] = "Покупка",
            ["order.sell"] = "Продажа",
            ["order.symbol"] = "Символ",
            ["order.volume"] = "Объём",
            ["order.type"] = "Тип ордера",
            ["order.price"] = "Цена",
            ["order.stopLoss"] = "Стоп-лосс",
            ["order.takeProfit"] = "Тейк-профит",
            ["order.liveQuote"] = "Котировка",
            ["order.close"] = "Закрыть",
        },
        ["zh"] = new Dictionary<string, string>
        {
            ["auth.login"] = "账户",
            ["auth.password"] = "密码",
            ["auth.server"] = "服务器",
            ["auth.signIn"] = "登录",
            ["auth.signingIn"] = "登录中…",
            ["auth.invalid"] = "账户或密码错误",
            ["login.brokerStep"] = "经纪商",
            ["login.serverStep"] = "服务器",
            ["login.signInStep"] = "登录",
            ["login.searchBrokers"] = "搜索经纪商…",
            ["common.search"] = "搜索",
            ["login.chooseServer"] = "选择服务器",
            ["login.accountNumber"] = "账户号码",
            ["login.accountNumberPh"] = "账户号码",
            ["login.authCode"] = "验证码",
            ["login.authCodePh"] = "6位验证码",
            ["login.enableBiometric"] = "下次启用生物识别登录",
            ["login.biometricSignIn"] = "🔒 使用生物识别登录",
            ["common.back"] = "← 返回",
            ["common.language"] = "语言",
            ["nav.marketWatch"] = "市场行情",
            ["tab.quotes"] = "报价",
            ["tab.trades"] = "交易",
            ["tab.account"] = "账户",
            ["tab.news"] = "新闻",
            ["tab.alerts"] = "提醒",
            ["tab.funds"] = "资金",
            ["tab.stats"] = "统计",
            ["tab.test"] = "测试",
            ["terminal.tabTrade"] = "交易",
            ["terminal.tabHistory"] = "历史",
            ["trades.openPositions"] = "持仓",
            ["marketWatch.search"] = "搜索品种…",
            ["marketWatch.symbol"] = "品种",
            ["marketWatch.bid"] = "买价",
            ["marketWatch.ask"] = "卖价",
            ["marketWatch.spread"] = "点差",
            ["marketWatch.loading"] = "加载品种中…",
            ["terminal.balance"] = "余额",
            ["terminal.equity"] = "净值",
            ["terminal.margin"] = "保证金",
            ["terminal.freeMargin"] = "可用保证金",
            ["account.leverage"] = "杠杆",
            ["account.openPnl"] = "浮动盈亏",
            ["terminal.noPositions"] = "无持仓",
            ["trades.getStarted"] = "下单后即可开始",
            ["app.logout"] = "退出登录",
            ["order.new"] = "新订单",
            ["order.buy"] = "买入",
            ["order.sell"] = "卖出",
            ["order.symbol"] = "品种",
            ["order.volume"] = "手数",
            ["order.type"] = "订单类型",
            ["order.price"] = "价格",
            ["order.stopLoss"] = "止损",
            ["order.takeProfit"] = "止盈",
            ["order.liveQuote"] = "实时报价",
            ["order.close"] = "平仓",
        },
        ["ar"] = new Dictionary<string, string>
        {
            ["auth.login"] = "الحساب",
            ["auth.password"] = "كلمة المرور",
            ["auth.server"] = "الخادم",
            ["auth.signIn"] = "تسجيل الدخول",
            ["auth.signingIn"] = "جارٍ الدخول…",
            ["auth.invalid"] = "الحساب أو كلمة المرور غير صحيحة",
            ["login.brokerStep"] = "الوسيط",
            ["login.serverStep"] = "الخادم",
            ["login.signInStep"] = "تسجيل الدخول",
            ["login.searchBrokers"] = "ابحث عن وسطاء…",
            ["common.search"] = "بحث",
            ["login.chooseServer"] = "اختر خادمًا",
            ["login.accountNumber"] = "رقم الحساب",
            ["login.accountNumberPh"] = "رقم الحساب",
            ["login.authCode"] = "رمز المصادقة",
            ["login.authCodePh"] = "رمز من 6 أرقام",
            ["login.enableBiometric"] = "تفعيل الدخول البيومتري في المرة القادمة",
            ["login.biometricSignIn"] = "🔒 الدخول بالبصمة",
            ["common.back"] = "← رجوع",
            ["common.language"] = "اللغة",
            ["nav.marketWatch"] = "مراقبة السوق",
            ["tab.quotes"] = "الأسعار",
            ["tab.trades"] = "الصفقات",
            ["tab.account"] = "الحساب",
            ["tab.news"] = "الأخبار",
            ["tab.alerts"] = "التنبيهات",
            ["tab.funds"] = "الأموال",
            ["tab.stats"] = "الإحصائيات",
            ["tab.test"] = "اختبار",
            ["terminal.tabTrade"] = "التداول",
            ["terminal.tabHistory"] = "التاريخ",
            ["trades.openPositions"] = "الصفقات المفتوحة",
            ["marketWatch.search"] = "ابحث عن رمز…",
            ["marketWatch.symbol"] = "الرمز",
            ["marketWatch.bid"] = "Bid",
            ["marketWatch.ask"] = "Ask",
            ["marketWatch.spread"] = "الفارق",
            ["marketWatch.loading"] = "جارٍ تحميل الرموز…",
            ["terminal.balance"] = "الرصيد",
            ["terminal.equity"] = "حقوق الملكية",
            ["terminal.margin"] = "الهامش",
            ["terminal.freeMargin"] = "الهامش الحر",
            ["account.leverage"] = "الرافعة المالية",
            ["account.openPnl"] = "الربح/الخسارة المفتوح",
            ["terminal.noPositions"] = "لا توجد صفقات مفتوحة",
            ["trades.getStarted"] = "نفّذ صفقة للبدء",
            ["app.logout"] = "تسجيل الخروج",
            ["order.new"] = "أمر جديد",
            ["order.buy"] = "شراء",
            ["order.sell"] = "بيع",
            ["order.symbol"] = "الرمز",
            ["order.volume"] = "الحجم",
            ["order.type"] = "نوع الأمر",
            ["order.price"] = "السعر",
            ["order.stopLoss"] = "وقف الخسارة",
            ["order.takeProfit"] = "جني الأرباح",
            ["order.liveQuote"] = "سعر مباشر",
            ["order.close"] = "إغلاق",
        },
    };
}
