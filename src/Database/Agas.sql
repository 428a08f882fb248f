-- The station database's tables, with the columns that PaylogRepository and PlxIdService name.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE dbo.PayLog (
    POSId text, WSId text, productid text, pumpid text, TxnId text,
    CalAmt numeric, PayAmt numeric, PayQty numeric, PayPrice numeric,
    PumpTranType text, TrType text, SysU text, CustCode text, ResultType text, SysD timestamp,
    T integer, licenseid text, CardNumber text, PayRequestId text, Terminalid text, MerchantId text,
    OrderCode text, OrderId text, TaxNumber text, PLXIDType text, var5 text, CreditCust text, PayInfo text,
    SendPlxStatus text, SendPlxMsg text, PayState text, DstBankAccount text, SendNotifyStatus text,
    EINV text, EgasRef bigint
);

CREATE TABLE dbo.PumpLOG (
    I bigint, WShift text, ProductI text, PumpTDHID text, SalePrice numeric, retAmt numeric, retQty numeric,
    retTime timestamp, strDiscountStatus text, WSId text
);

CREATE TABLE dbo.UnitLog (
    TxnId bigint, WsCode text, ProductCode text, PumpId text, SalePrice numeric, Amount numeric, Volume numeric,
    AyDate timestamp, discountstatus text, WSId text, StartTime timestamp, PumpIdEgas2 text
);

CREATE TABLE dbo.P (
    I integer, C text, N text
);
