/*
 * Carries the in-app purchase product list and the local store product list.
 */
using System.Collections.Generic;

public class GetProductsPacket
{
    public List<AppStoreProductDetails> iapProducts;
    public List<LocalStoreProductDetails> localProducts;
}
