-- The hotel database that the reports read (SQL Server). Tables are created in this order, and the
-- Garletor views at the end give the conference report its names for the same lookup tables.

CREATE TABLE SdTransactions (
    TransactionID INT PRIMARY KEY,
    ReservationID INT,
    Conf_ReservationID INT,
    AccountID INT,
    Original_AccountID INT,
    UserID INT,
    VenueID INT,
    ProductID INT,
    ProductTypeType INT,
    CategoryID INT,
    Package_RateNameID INT,
    PaymentTypeID INT,
    ExpenseTypeID INT,
    LevyID INT,
    PosTabID INT,
    StorageAreaID INT,
    TerminalID INT,
    POSTerminalIDs INT,
    Cancel_TransactionID INT,
    Refund_TransactionID INT,
    Cancellation_TransactionID INT,
    Amount DECIMAL(18,4),
    Tax1 DECIMAL(18,4),
    Tax2 DECIMAL(18,4),
    Tax3 DECIMAL(18,4),
    Tax4 DECIMAL(18,4),
    Tax5 DECIMAL(18,4),
    Quantity INT,
    DateCreated DATETIME,
    DateEffective DATETIME,
    BankDate DATETIME,
    Comments NVARCHAR(MAX),
    CreditNotePaid BIT NOT NULL DEFAULT 0,
    Refunded BIT NOT NULL DEFAULT 0,
    StockUpdated BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdReservations (
    ReservationID INT PRIMARY KEY,
    Group_ReservationID INT,
    Conf_ReservationID INT,
    VenueID INT,
    FromVenueID INT,
    ProductID INT,
    ContactID INT,
    Account_ContactID INT,
    Other_AccountID INT,
    Agent_AccountID INT,
    IntTourOperatorID INT,
    UserID INT,
    Responsible_UserID INT,
    Cancel_UserID INT,
    ReservationStatusID INT,
    ReservationTypeID INT,
    ConferenceTypeID INT,
    ReservationReasonID INT,
    MarketCategoryID INT,
    ReferalID INT,
    RateNameID INT,
    CustomRateID INT,
    DateArrival DATETIME,
    DateDepart DATETIME,
    DateCreated DATETIME,
    CurrencyRate DECIMAL(18,6),
    Adults INT NOT NULL DEFAULT 0,
    Child1 INT NOT NULL DEFAULT 0,
    Child2 INT NOT NULL DEFAULT 0,
    Child3 INT NOT NULL DEFAULT 0,
    GroupName NVARCHAR(255),
    Remarks NVARCHAR(MAX),
    UserField1 NVARCHAR(255),
    Voucher NVARCHAR(255),
    WebResNumber NVARCHAR(255),
    ETA NVARCHAR(10),
    ETD NVARCHAR(10),
    StartTime NVARCHAR(10),
    EndTime NVARCHAR(10),
    IsActive BIT NOT NULL DEFAULT 1,
    NoShow BIT NOT NULL DEFAULT 0,
    IsConference BIT NOT NULL DEFAULT 0,
    IsConfRoom BIT NOT NULL DEFAULT 0,
    IsTentative BIT NOT NULL DEFAULT 0,
    TempStorage BIT NOT NULL DEFAULT 0,
    ChargeMaster BIT NOT NULL DEFAULT 0,
    FromOwnWebsite BIT NOT NULL DEFAULT 0,
    Is24Hours BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdContacts (
    ContactID INT PRIMARY KEY,
    AccountID INT,
    CountryID INT,
    AddressHomeCntryID INT,
    AddressPostalCntryID INT,
    Title NVARCHAR(20),
    FirstName NVARCHAR(255),
    LastName NVARCHAR(255),
    TelNumberWork NVARCHAR(255),
    TelNumberCell NVARCHAR(255),
    EmailAddress NVARCHAR(255),
    AddressPostalProv NVARCHAR(255),
    AddressHomeProv NVARCHAR(255),
    AddressPostalCity NVARCHAR(255),
    CarRegistration1 NVARCHAR(255),
    CarRegistration2 NVARCHAR(255)
);

CREATE TABLE SdAccounts (
    AccountID INT PRIMARY KEY,
    AccountTypeID INT,
    CompanySourceID INT,
    Name NVARCHAR(255),
    TelNumberWork NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdUsers (
    UserID INT PRIMARY KEY,
    Username NVARCHAR(255),
    FirstName NVARCHAR(255),
    LastName NVARCHAR(255)
);

CREATE TABLE SdInvoices (
    InvoiceID INT PRIMARY KEY,
    ReservationID INT,
    Conf_ReservationID INT,
    AccountID INT,
    UserID INT,
    Cancel_UserID INT,
    IssueDate DATETIME,
    DateCreated DATETIME,
    CancelDate DATETIME,
    CancelReason NVARCHAR(255),
    ESDInvoiceNumber NVARCHAR(255),
    IsCancelled BIT NOT NULL DEFAULT 0
);

CREATE TABLE SxInvoiceTransaction (
    InvoiceID INT NOT NULL,
    TransactionID INT NOT NULL,
    Amount DECIMAL(18,4),
    IsCancelled BIT NOT NULL DEFAULT 0,
    IsAllocated BIT NOT NULL DEFAULT 0,
    IsPayment BIT NOT NULL DEFAULT 0,
    PRIMARY KEY (InvoiceID, TransactionID)
);

CREATE TABLE SxReservationContacts (
    ReservationID INT NOT NULL,
    ContactID INT NOT NULL,
    PRIMARY KEY (ReservationID, ContactID)
);

CREATE TABLE SxSalesCategoryProducts (
    ProductID INT NOT NULL,
    SalesProductTypeID INT NOT NULL,
    PRIMARY KEY (ProductID, SalesProductTypeID)
);

CREATE TABLE SdlPaymentTypes (
    PaymentTypeID INT PRIMARY KEY,
    Name NVARCHAR(255),
    Description NVARCHAR(255),
    ShowRefund BIT NOT NULL DEFAULT 0,
    IsDeposit BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdlExpenseTypes (
    ExpenseTypeID INT PRIMARY KEY,
    Name NVARCHAR(255),
    Description NVARCHAR(255),
    ShowAsRefund BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdlLevies (
    LevyID INT PRIMARY KEY,
    Name NVARCHAR(255),
    Description NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdlSalesProductTypes (
    SalesProductTypeID INT PRIMARY KEY,
    Name NVARCHAR(255),
    Description NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdlProducts (
    ProductID INT PRIMARY KEY,
    ProductTypeID INT,
    Name NVARCHAR(255),
    Description NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1,
    IsHidden BIT NOT NULL DEFAULT 0,
    StockItem BIT NOT NULL DEFAULT 0,
    IsSmallProduct BIT NOT NULL DEFAULT 0,
    IsRecipe BIT NOT NULL DEFAULT 0,
    IsBulkProduct BIT NOT NULL DEFAULT 0,
    IsConferenceRoom BIT NOT NULL DEFAULT 0,
    Is24HourProduct BIT NOT NULL DEFAULT 0,
    MasterProductID INT,
    SmallUnitsProductID INT,
    MeasurementTypeID INT,
    SalesQuantity DECIMAL(18,4),
    ReOrderLevel DECIMAL(18,4)
);

CREATE TABLE SdlProductTypes (
    ProductTypeID INT PRIMARY KEY,
    ProductTypeType INT,
    Name NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1,
    IsMiniBar BIT NOT NULL DEFAULT 0,
    MaxPax INT NOT NULL DEFAULT 0
);

CREATE TABLE SdlRateNames (
    RateNameID INT PRIMARY KEY,
    Name NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdCustomRates (
    CustomRateID INT PRIMARY KEY,
    PackageName NVARCHAR(255)
);

CREATE TABLE SdlReferals (
    ReferalID INT PRIMARY KEY,
    Name NVARCHAR(255)
);

CREATE TABLE SdlReservationTypes (
    ReservationTypeID INT PRIMARY KEY,
    Description NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1,
    IsComplimentary BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdlReservationStatuses (
    ReservationStatusID INT PRIMARY KEY,
    Description NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdlReservationReasons (
    ReservationReasonID INT PRIMARY KEY,
    Description NVARCHAR(255)
);

CREATE TABLE SdlConferenceTypes (
    ConferenceTypeID INT PRIMARY KEY,
    Name NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdlMarketCategories (
    MarketCategoryID INT PRIMARY KEY,
    Name NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SlCountries (
    CountryID INT PRIMARY KEY,
    Name NVARCHAR(255)
);

CREATE TABLE SlDivisions (
    DivisionID INT PRIMARY KEY,
    CountryID INT NOT NULL,
    Name NVARCHAR(255)
);

CREATE TABLE SdlCompanySources (
    CompanySourceID INT PRIMARY KEY,
    Name NVARCHAR(255)
);

CREATE TABLE SdPosTabs (
    PosTabID INT PRIMARY KEY,
    Name NVARCHAR(255),
    Open_POSTerminalID INT,
    UserID INT,
    DateCreated DATETIME,
    Covers INT,
    IsDeleted BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdPOSTerminals (
    TerminalNo INT PRIMARY KEY,
    RevGroup INT
);

CREATE TABLE SdlPOSRevenueCentres (
    POSRevenueId INT PRIMARY KEY,
    Name NVARCHAR(255)
);

CREATE TABLE SdlStorageAreas (
    AreaID INT PRIMARY KEY,
    Name NVARCHAR(255),
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE SdStockBalances (
    ProductID INT NOT NULL,
    StorageAreaID INT NOT NULL,
    Balance DECIMAL(18,4),
    PRIMARY KEY (ProductID, StorageAreaID)
);

CREATE TABLE SdlRecipeLines (
    RecipeLineID INT PRIMARY KEY,
    MasterProductID INT NOT NULL,
    ProductID INT NOT NULL,
    Quantity DECIMAL(18,4),
    DateEffective DATETIME NOT NULL
);

CREATE TABLE SdlCurrencies (
    CurrencyNumber INT PRIMARY KEY,
    Symbol NVARCHAR(10)
);

CREATE TABLE SdlGoodsReceivedHeader (
    OrderNumber NVARCHAR(50) PRIMARY KEY,
    InvoiceNumber NVARCHAR(255),
    SupplierID INT,
    StorageAreaID INT,
    ReceivingUserID INT,
    DateTimeReceived DATETIME,
    DateCreated DATETIME,
    DiscountAmount DECIMAL(18,4),
    DeliveryCost DECIMAL(18,4),
    InvoiceAmount DECIMAL(18,4),
    DiscountIncTax BIT NOT NULL DEFAULT 0,
    DeliveryCostInclTax BIT NOT NULL DEFAULT 0,
    CurrencyNumber INT,
    ForeignRate DECIMAL(18,6)
);

CREATE TABLE SdlGoodsReceivedDetail (
    GoodsID INT PRIMARY KEY,
    OrderNumber NVARCHAR(50),
    ProductID INT,
    NumUnitsReceived DECIMAL(18,4),
    UnitPrice DECIMAL(18,4),
    TaxPerc DECIMAL(18,4),
    NumUnitsReturned DECIMAL(18,4)
);

CREATE TABLE SdAccountingExports (
    ExportID INT NOT NULL,
    ReportType INT NOT NULL,
    ClosedDate DATETIME,
    PRIMARY KEY (ExportID, ReportType)
);

CREATE TABLE SdAccountingExportDocuments (
    DocumentID INT PRIMARY KEY,
    ExportID INT NOT NULL,
    DocumentType NVARCHAR(50) NOT NULL,
    AccountID INT,
    Document NVARCHAR(MAX)
);

CREATE TABLE SdlVenues (
    VenueID INT PRIMARY KEY,
    Name NVARCHAR(255)
);

CREATE VIEW GarletorProducts AS SELECT * FROM SdlProducts;
CREATE VIEW GarletorProductTypes AS SELECT * FROM SdlProductTypes;
CREATE VIEW GarletorPaymentTypes AS SELECT * FROM SdlPaymentTypes;
CREATE VIEW GarletorRateNames AS SELECT * FROM SdlRateNames;
CREATE VIEW GarletorReferals AS SELECT * FROM SdlReferals;
CREATE VIEW GarletorReservationStatuses AS SELECT * FROM SdlReservationStatuses;
CREATE VIEW GarletorReservationTypes AS SELECT * FROM SdlReservationTypes;
CREATE VIEW GarletorMarketCategories AS SELECT * FROM SdlMarketCategories;
