/*
 * Keeps one product row per part code. SaveWhenNotExist checks for the code before inserting, so a
 * later call with the same code leaves the first row and its name unchanged.
 */
using LinqToDB;
using LinqToDB.Mapping;

namespace Biz.Product.Repositories
{
    /// <summary>
    /// 产品信息
    /// </summary>
    public class ProductInfo
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public class ProductRepository
    {
        private readonly SolleRa.Sugar.Sugar _sugar;

        public ProductRepository(SolleRa.Sugar.Sugar sugar)
        {
            _sugar = sugar;
        }

        /// <summary>
        /// 零件码不存在时保存产品
        /// </summary>
        public void SaveWhenNotExist(string code, string name)
        {
            using var db = _sugar.Open();
            if (db.GetTable<ProductInfo>().Any(p => p.Code == code)) return;
            db.Insert(new ProductInfo { Code = code, Name = name });
        }
    }
}
