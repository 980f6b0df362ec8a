/*
 * Holds fixed lookup tables: parameter sets keyed by cover, vintage and line of business, and
 * float adjustments keyed by vintage, line of business and an integer level. CyclAusKey and
 * WindAdjKey are value-type dictionary keys. Their equality and hash members compare every enum
 * field, so two keys built separately with the same fields find the same entry. The WindAdj table
 * is built by its field initializer and the Params table by the static constructor. Both are
 * filled during type initialization, which the runtime finishes before any outside code reads
 * either field. Callers read the public static dictionaries directly, and nothing here checks a
 * key before a lookup.
 */
using System;
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Composite key for Params. Two keys are equal only when Cover, Vintage and Lob all match. The
    /// hash is built from the same three fields, so equal keys always hash alike, which Dictionary
    /// needs in order to find an entry again.
    /// </summary>
    internal struct CyclAusKey
    {
        /// <summary>
        /// The three fields are readonly, so a key cannot change after construction and its hash
        /// stays stable while it sits inside a dictionary.
        /// </summary>
        public readonly EnumCover Cover;
        public readonly EnumVintage Vintage;
        public readonly EnumLineOfBusiness Lob;

        /// <summary>
        /// Compares the three enum values field by field. The object overload below calls it, and
        /// dictionary lookups reach it through that overload.
        /// </summary>
        public bool Equals(CyclAusKey other)
        {
            return this.Cover == other.Cover && this.Vintage == other.Vintage && this.Lob == other.Lob;
        }

        /// <summary>
        /// Multiplies by 397 and XORs in the next field, so earlier fields are spread across more
        /// bits and swapping values between fields usually changes the hash. Multiplication binds
        /// tighter than XOR, so the expression reads ((Cover*397 ^ Vintage)*397) ^ Lob. With
        /// example values Cover=1, Vintage=2, Lob=3: 397 ^ 2 = 399, then 399*397 = 158403, then
        /// 158403 ^ 3 = 158400.
        /// </summary>
        public override int GetHashCode()
        {
            // Each enum is cast to byte first, so only its low eight bits feed the hash. Keys that
            // differ only above that byte share a hash but are still told apart by Equals. With
            // every operand at most 255, the result stays far inside int range, so the arithmetic
            // cannot overflow.
            return (((byte) this.Cover * 397) ^ (byte) this.Vintage) * 397 ^ (byte) this.Lob;
        }

        /// <summary>
        /// Sets all three readonly fields. This is the only way to give a key non-default values,
        /// because readonly fields cannot be assigned after construction.
        /// </summary>
        public CyclAusKey(EnumCover cvr, EnumVintage vint, EnumLineOfBusiness lob)
        {
            this.Cover = cvr;
            this.Vintage = vint;
            this.Lob = lob;
        }

        /// <summary>
        /// Returns false for null and for any object that is not a boxed CyclAusKey. Otherwise it
        /// unboxes the object and defers to the typed overload. The struct declares no IEquatable
        /// interface, so Dictionary's default comparer calls this overload on each lookup.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The type test runs before the cast, so an object of another type yields false
            // instead of an InvalidCastException.
            return obj is CyclAusKey && this.Equals((CyclAusKey) obj);
        }
    }

    /// <summary>
    /// Two-field key for WindAdj. It follows the same equality and hashing pattern as CyclAusKey,
    /// but over Vintage and Lob only, so cover plays no part in choosing a wind adjustment row.
    /// </summary>
    internal struct WindAdjKey
    {
        public readonly EnumVintage Vintage;
        public readonly EnumLineOfBusiness Lob;

        /// <summary>
        /// Reads as ((byte)Vintage*397) ^ (byte)Lob. With example values Vintage=1 and Lob=2 it
        /// gives 397 ^ 2 = 399. Only the low byte of each enum counts, as in CyclAusKey.
        /// </summary>
        public override int GetHashCode()
        {
            return (byte) this.Vintage * 397 ^ (byte) this.Lob;
        }

        /// <summary>
        /// Equal only when both the vintage and the line of business match. This is the test the
        /// object overload and dictionary lookups rely on.
        /// </summary>
        public bool Equals(WindAdjKey other)
        {
            return this.Vintage == other.Vintage && this.Lob == other.Lob;
        }

        /// <summary>
        /// Fills both readonly fields; the key cannot be changed after it is built.
        /// </summary>
        public WindAdjKey(EnumVintage vint, EnumLineOfBusiness lob)
        {
            this.Vintage = vint;
            this.Lob = lob;
        }

        /// <summary>
        /// Rejects null and non-WindAdjKey objects before unboxing. Dictionary's default comparer
        /// reaches the typed Equals through this overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return obj is WindAdjKey && this.Equals((WindAdjKey)obj);
        }
    }

    /// <summary>
    /// Static holder of the two tables. C# runs static field initializers before the static
    /// constructor body, so WindAdj already exists when the constructor starts filling Params. Both
    /// tables are ready before the first outside access to the class.
    /// </summary>
    static class CyclAusParams
    {
        /// <summary>
        /// Parameter sets per cover, vintage and line of business. The static constructor fills it
        /// with eighteen entries: three covers times two vintages times three lines of business.
        /// For any combination not added there, the indexer throws KeyNotFoundException, while
        /// TryGetValue returns false. The field is public and assignable, so other code can replace
        /// or edit the table after startup.
        /// </summary>
        public static Dictionary<CyclAusKey, CyclAusParamSet> Params;

        /// <summary>
        /// Float adjustments chosen first by vintage and line of business, then by an integer level
        /// from 1 to 4. Every Pre81 row holds 0, 0, 4 and 8.5, and every Post80 row holds -15, 0, 6
        /// and 12.5, for Residential, Commercial and Industrial alike. Each row is its own
        /// dictionary, so editing one line of business leaves the others as they are. No level
        /// outside 1 to 4 is present, so reading one through the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<WindAdjKey, IDictionary<int, float>> WindAdj 
            = new Dictionary<WindAdjKey, IDictionary<int, float>>
            {
               {
                   new WindAdjKey(EnumVintage.Pre81, EnumLineOfBusiness.Residential),
                   new Dictionary<int, float>
                   {
                       {1, 0.0f},
                       {2, 0.0f},
                       {3, 4.0f},
                       {4, 8.5f},
                   }
               },
               {
                   new WindAdjKey(EnumVintage.Post80, EnumLineOfBusiness.Residential),
                   new Dictionary<int, float>
                   {
                       {1, -15.0f},
                       {2, 0.0f},
                       {3, 6.0f},
                       {4, 12.5f},
                   }
               },
               {
                   new WindAdjKey(EnumVintage.Pre81, EnumLineOfBusiness.Commercial),
                   new Dictionary<int,float>
                   {
                       {1, 0.0f},
                       {2, 0.0f},
                       {3, 4.0f},
                       {4, 8.5f},
                   }
               },
               {
                   new WindAdjKey(EnumVintage.Post80, EnumLineOfBusiness.Commercial),
                   new Dictionary<int, float>
                   {
                       {1, -15.0f},
                       {2, 0.0f},
                       {3, 6.0f},
                       {4, 12.5f},
                   }
               },
               {
                   new WindAdjKey(EnumVintage.Pre81, EnumLineOfBusiness.Industrial),
                   new Dictionary<int,float>
                   {
                       {1, 0.0f},
                       {2, 0.0f},
                       {3, 4.0f},
                       {4, 8.5f},
                   }
               },
               {
                   new WindAdjKey(EnumVintage.Post80, EnumLineOfBusiness.Industrial),
                   new Dictionary<int,float>
                   {
                       {1, -15.0f},
                       {2, 0.0f},
                       {3, 6.0f},
                       {4, 12.5f},
                   }
               },
            };

        /// <summary>
        /// Adds the eighteen Params entries in a fixed order. Dictionary.Add throws
        /// ArgumentException on a repeated key. An exception thrown here surfaces as
        /// TypeInitializationException and leaves CyclAusParams unusable for the rest of the run,
        /// so every key added below must be distinct.
        /// </summary>
        static CyclAusParams()
        { 
            // Params has no initializer, so it is created here, before any Add call and before any
            // outside code can read it.
            Params = new Dictionary<CyclAusKey, CyclAusParamSet>();
            // Building cover, pre-81, residential. In every pre-81 entry, the claims MeanAdj and
            // Sd values are 0.76, 0.9, 0 and 0.85, and the damage ones are 0.20, 1.13, -3 and 2.
            // Only the means and limits vary between pre-81 rows. This row differs from the
            // commercial pre-81 building row in claims MeanA1, LowerLimA1 and all three upper
            // limits, and in damage MeanA1, UpperLimA1 and UpperLimA2.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Pre81, EnumLineOfBusiness.Residential), 
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 55,
                        MeanA2 = 2,
                        LowerLimA1 = 23,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 31,
                        UpperLimA2 = 40,
                        UpperLimA3 = 1.4,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 64,
                        MeanA2 = 6,
                        UpperLimA1 = 60,
                        UpperLimA2 = 20,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Building cover, post-80, residential. Every post-80 entry shares the claims MeanAdj
            // and Sd values 0, 1.016, -1.3 and 1, and the damage ones 0.6625, 1, -1.5 and 1.5.
            // This exact set of values repeats for building and business interruption cover in all
            // three lines of business.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Post80, EnumLineOfBusiness.Residential),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );
            // Contents cover, pre-81, residential. Only the pre-81 contents rows use a claims
            // UpperLimA3 of 2. The commercial and industrial contents rows raise LowerLimA1 to 26
            // and UpperLimA1 and UpperLimA2 to 36 and 40. They also use damage values 66, 6, 63
            // and 25 in place of 65, 5.5, 60 and 20.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Pre81, EnumLineOfBusiness.Residential),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 60,
                        MeanA2 = 2,
                        LowerLimA1 = 24,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 30,
                        UpperLimA2 = 39, 
                        UpperLimA3 = 2,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 65,
                        MeanA2 = 5.5,
                        UpperLimA1 = 60,
                        UpperLimA2 = 20,
                        UpperLimA3 = 1.5, 
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Contents cover, post-80, residential. It differs from the commercial and industrial
            // post-80 contents rows only in claims UpperLimA1, 48 against 51, and in damage MeanA1
            // and MeanA2, 79 and 6 against 82 and 6.5.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Post80, EnumLineOfBusiness.Residential),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 61,
                        MeanA2 = 3.5,
                        LowerLimA1 = 26,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 48,
                        UpperLimA2 = 30,
                        UpperLimA3 = 1.4,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 79,
                        MeanA2 = 6,
                        UpperLimA1 = 68,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );

            // Business interruption, pre-81, residential. Its claims values match the commercial
            // pre-81 building row, while its damage values match the residential pre-81 building
            // row, so it mixes the two.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Pre81,
                EnumLineOfBusiness.Residential),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 57,
                        MeanA2 = 2,
                        LowerLimA1 = 25,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 35, 
                        UpperLimA2 = 35, 
                        UpperLimA3 = 1.5, 
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 64,
                        MeanA2 = 6,
                        UpperLimA1 = 60,
                        UpperLimA2 = 20,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Business interruption, post-80, residential. Its values equal the post-80 building
            // row, but it builds its own parameter objects, so a change to one entry does not
            // reach the other.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Post80,
                EnumLineOfBusiness.Residential),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );

            // Building cover, pre-81, commercial. The industrial pre-81 building row and the
            // pre-81 business interruption rows for commercial and industrial carry the same
            // values.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Pre81, EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 57,
                        MeanA2 = 2,
                        LowerLimA1 = 25,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 35,
                        UpperLimA2 = 35,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 67,
                        MeanA2 = 6, 
                        UpperLimA1 = 64,
                        UpperLimA2 = 23,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }

                }
            );

            // Building cover, post-80, commercial. Its values are the shared post-80 building set
            // that also appears for residential and industrial.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Post80, EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );
            // Contents cover, pre-81, commercial. Its values are identical to the industrial
            // pre-81 contents row.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Pre81, EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 60,
                        MeanA2 = 2,
                        LowerLimA1 = 26,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 36,
                        UpperLimA2 = 40,
                        UpperLimA3 = 2,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 66,
                        MeanA2 = 6,
                        UpperLimA1 = 63,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Contents cover, post-80, commercial. Its values are identical to the industrial
            // post-80 contents row, with the higher UpperLimA1 and damage means than the
            // residential row.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Post80, EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 61,
                        MeanA2 = 3.5,
                        LowerLimA1 = 26,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 51,
                        UpperLimA2 = 30,
                        UpperLimA3 = 1.4,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 82,
                        MeanA2 = 6.5,
                        UpperLimA1 = 68,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );

            // Business interruption, pre-81, commercial. Its claims and damage match the
            // commercial pre-81 building row exactly.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Pre81,
                EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 57,
                        MeanA2 = 2,
                        LowerLimA1 = 25,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 35,
                        UpperLimA2 = 35,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 67,
                        MeanA2 = 6,
                        UpperLimA1 = 64,
                        UpperLimA2 = 23,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Business interruption, post-80, commercial. It uses the shared post-80 building
            // values.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Post80,
                EnumLineOfBusiness.Commercial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );


            // Building cover, pre-81, industrial. Its values are the same as the commercial pre-81
            // building row, including damage values 67, 6, 64 and 23.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Pre81, EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 57,
                        MeanA2 = 2,
                        LowerLimA1 = 25,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 35,
                        UpperLimA2 = 35,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 67,
                        MeanA2 = 6,
                        UpperLimA1 = 64,
                        UpperLimA2 = 23,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }

                }
            );

            // Building cover, post-80, industrial. It uses the shared post-80 building values.
            Params.Add(new CyclAusKey(EnumCover.Building, EnumVintage.Post80, EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );
            // Contents cover, pre-81, industrial. Its values match the commercial pre-81 contents
            // row.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Pre81, EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 60,
                        MeanA2 = 2,
                        LowerLimA1 = 26,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 36,
                        UpperLimA2 = 40,
                        UpperLimA3 = 2,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 66,
                        MeanA2 = 6,
                        UpperLimA1 = 63,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Contents cover, post-80, industrial. Its values match the commercial post-80
            // contents row.
            Params.Add(new CyclAusKey(EnumCover.Contents, EnumVintage.Post80, EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 61,
                        MeanA2 = 3.5,
                        LowerLimA1 = 26,
                        LowerLimA2 = 32,
                        LowerLimA3 = 1.5,
                        UpperLimA1 = 51,
                        UpperLimA2 = 30,
                        UpperLimA3 = 1.4,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 82,
                        MeanA2 = 6.5,
                        UpperLimA1 = 68,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );

            // Business interruption, pre-81, industrial. Its values match the industrial pre-81
            // building row.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Pre81,
                EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 57,
                        MeanA2 = 2,
                        LowerLimA1 = 25,
                        LowerLimA2 = 29,
                        LowerLimA3 = 0.85,
                        UpperLimA1 = 35,
                        UpperLimA2 = 35,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.76,
                        MeanAdjA2 = 0.9,
                        SdA1 = 0,
                        SdA2 = 0.85
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 67,
                        MeanA2 = 6,
                        UpperLimA1 = 64,
                        UpperLimA2 = 23,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.20,
                        MeanAdjA2 = 1.13,
                        SdA1 = -3,
                        SdA2 = 2
                    }
                }
            );

            // Business interruption, post-80, industrial. This is the last Add, which leaves
            // Params with all eighteen combinations; every entry here carries the shared post-80
            // building values.
            Params.Add(new CyclAusKey(EnumCover.BusinessInterruption, EnumVintage.Post80,
                EnumLineOfBusiness.Industrial),
                new CyclAusParamSet
                {
                    Claims = new ClaimsRatioParams
                    {
                        MeanA1 = 58,
                        MeanA2 = 3,
                        LowerLimA1 = 23,
                        LowerLimA2 = 26,
                        LowerLimA3 = 1.4,
                        UpperLimA1 = 41,
                        UpperLimA2 = 27,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0,
                        MeanAdjA2 = 1.016,
                        SdA1 = -1.3,
                        SdA2 = 1
                    },
                    Damage = new DamageRatioParams
                    {
                        MeanA1 = 84,
                        MeanA2 = 6,
                        UpperLimA1 = 70,
                        UpperLimA2 = 25,
                        UpperLimA3 = 1.5,
                        MeanAdjA1 = 0.6625,
                        MeanAdjA2 = 1,
                        SdA1 = -1.5,
                        SdA2 = 1.5
                    }
                }
            );
        }
    }
}
