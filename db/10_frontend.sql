-- Cart data of the front-end module (src/Modules/Modules/Frontend): named values kept with the
-- session's cart (dbo.CART_Cart), written by the SetCartData / SetCartDataSet / SaveUpdatedCart
-- tags and read by the GetCart tag ("Data-<name>", "dataset-<prefix>"). A NULL datValidTo means
-- the value lives as long as the cart.
CREATE TABLE dbo.CART_CartData (
    intIDCart INT NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    strValue NVARCHAR(MAX) NULL,
    datValidTo DATETIME NULL,
    PRIMARY KEY (intIDCart, strName)
)
GO
