/*
 * Defines pairs of name constants, one holder class per numbered audio clip: 340 to 370 and 417 to
 * 422 in wav form, and 429 to 524 in mp3 form. Each class has exactly two public const strings.
 * BundleName equals the class name in lower case. The second constant holds the clip's mixed-case
 * asset name without the format suffix. A caller reads both values from the same class, as
 * ClassName.BundleName with ClassName.BUBBLEAUDIO_N, so no state is shared and no call order
 * applies. The classes hold no instance members and no behaviour, so creating one yields nothing
 * useful.
 */
namespace QAssetBundle
{
    /// <summary>
    /// Every class in this namespace follows the same template, traced here for clip 340. The class
    /// name is Bubbleaudio_340_wav. Lower-casing it gives the BundleName "bubbleaudio_340_wav".
    /// Taking that name, dropping the "_wav" suffix and capitalising the A gives the asset value
    /// "bubbleAudio_340". The constant's own identifier is that value in upper case,
    /// BUBBLEAUDIO_340. Keeping these four spellings in step is the only rule the file has.
    /// </summary>
    public class Bubbleaudio_340_wav
    {
        /// <summary>
        /// A const string is a compile-time constant, so the C# compiler copies its value into
        /// every assembly that reads it. If this value is edited, code in other assemblies that
        /// reads it must be rebuilt, or it keeps the old text.
        /// </summary>
        public const string BundleName = "bubbleaudio_340_wav";
        /// <summary>
        /// The value differs from BundleName in two ways: it has a capital A, and it drops the
        /// trailing format suffix. A caller that builds this name by string work from BundleName
        /// would therefore get a different result from this constant. Reading the constant directly
        /// avoids that mismatch. A misspelled constant reference also fails at compile time instead
        /// of producing a wrong string later.
        /// </summary>
        public const string BUBBLEAUDIO_340 = "bubbleAudio_340";
    }
    /// <summary>
    /// Each step down the list adds one to the clip number and changes nothing else. From here to
    /// clip 370, the class at number N holds BundleName "bubbleaudio_N_wav" and asset value
    /// "bubbleAudio_N".
    /// </summary>
    public class Bubbleaudio_341_wav
    {
        /// <summary>
        /// Like every BundleName here, this value is entirely lower case and matches its class name
        /// letter for letter. That makes a wrong pairing easy to spot when scanning the list.
        /// </summary>
        public const string BundleName = "bubbleaudio_341_wav";
        public const string BUBBLEAUDIO_341 = "bubbleAudio_341";
    }
    public class Bubbleaudio_342_wav
    {
        public const string BundleName = "bubbleaudio_342_wav";
        public const string BUBBLEAUDIO_342 = "bubbleAudio_342";
    }
    public class Bubbleaudio_343_wav
    {
        public const string BundleName = "bubbleaudio_343_wav";
        public const string BUBBLEAUDIO_343 = "bubbleAudio_343";
    }
    /// <summary>
    /// The numbers do not overlap across the three runs, so each clip number appears in exactly one
    /// class. Every class name is therefore unique, and so is every constant identifier such as
    /// BUBBLEAUDIO_344.
    /// </summary>
    public class Bubbleaudio_344_wav
    {
        public const string BundleName = "bubbleaudio_344_wav";
        public const string BUBBLEAUDIO_344 = "bubbleAudio_344";
    }
    public class Bubbleaudio_345_wav
    {
        public const string BundleName = "bubbleaudio_345_wav";
        public const string BUBBLEAUDIO_345 = "bubbleAudio_345";
    }
    public class Bubbleaudio_346_wav
    {
        public const string BundleName = "bubbleaudio_346_wav";
        public const string BUBBLEAUDIO_346 = "bubbleAudio_346";
    }
    public class Bubbleaudio_347_wav
    {
        public const string BundleName = "bubbleaudio_347_wav";
        public const string BUBBLEAUDIO_347 = "bubbleAudio_347";
    }
    public class Bubbleaudio_348_wav
    {
        public const string BundleName = "bubbleaudio_348_wav";
        public const string BUBBLEAUDIO_348 = "bubbleAudio_348";
    }
    public class Bubbleaudio_349_wav
    {
        public const string BundleName = "bubbleaudio_349_wav";
        public const string BUBBLEAUDIO_349 = "bubbleAudio_349";
    }
    /// <summary>
    /// Renaming an entry safely means changing the number in four places together: the class name,
    /// BundleName, the constant identifier and its value. Changing only the value would leave the
    /// identifier pointing at a different clip than its name suggests.
    /// </summary>
    public class Bubbleaudio_350_wav
    {
        public const string BundleName = "bubbleaudio_350_wav";
        public const string BUBBLEAUDIO_350 = "bubbleAudio_350";
    }
    public class Bubbleaudio_351_wav
    {
        public const string BundleName = "bubbleaudio_351_wav";
        public const string BUBBLEAUDIO_351 = "bubbleAudio_351";
    }
    public class Bubbleaudio_352_wav
    {
        public const string BundleName = "bubbleaudio_352_wav";
        public const string BUBBLEAUDIO_352 = "bubbleAudio_352";
    }
    public class Bubbleaudio_353_wav
    {
        public const string BundleName = "bubbleaudio_353_wav";
        public const string BUBBLEAUDIO_353 = "bubbleAudio_353";
    }
    public class Bubbleaudio_354_wav
    {
        public const string BundleName = "bubbleaudio_354_wav";
        public const string BUBBLEAUDIO_354 = "bubbleAudio_354";
    }
    public class Bubbleaudio_355_wav
    {
        public const string BundleName = "bubbleaudio_355_wav";
        public const string BUBBLEAUDIO_355 = "bubbleAudio_355";
    }
    public class Bubbleaudio_356_wav
    {
        public const string BundleName = "bubbleaudio_356_wav";
        public const string BUBBLEAUDIO_356 = "bubbleAudio_356";
    }
    public class Bubbleaudio_357_wav
    {
        public const string BundleName = "bubbleaudio_357_wav";
        public const string BUBBLEAUDIO_357 = "bubbleAudio_357";
    }
    public class Bubbleaudio_358_wav
    {
        public const string BundleName = "bubbleaudio_358_wav";
        public const string BUBBLEAUDIO_358 = "bubbleAudio_358";
    }
    public class Bubbleaudio_359_wav
    {
        public const string BundleName = "bubbleaudio_359_wav";
        public const string BUBBLEAUDIO_359 = "bubbleAudio_359";
    }
    /// <summary>
    /// The first run, 340 through 370, is contiguous and holds 31 classes. All of them use the wav
    /// suffix.
    /// </summary>
    public class Bubbleaudio_360_wav
    {
        public const string BundleName = "bubbleaudio_360_wav";
        public const string BUBBLEAUDIO_360 = "bubbleAudio_360";
    }
    public class Bubbleaudio_361_wav
    {
        public const string BundleName = "bubbleaudio_361_wav";
        public const string BUBBLEAUDIO_361 = "bubbleAudio_361";
    }
    public class Bubbleaudio_362_wav
    {
        public const string BundleName = "bubbleaudio_362_wav";
        public const string BUBBLEAUDIO_362 = "bubbleAudio_362";
    }
    public class Bubbleaudio_363_wav
    {
        public const string BundleName = "bubbleaudio_363_wav";
        public const string BUBBLEAUDIO_363 = "bubbleAudio_363";
    }
    public class Bubbleaudio_364_wav
    {
        public const string BundleName = "bubbleaudio_364_wav";
        public const string BUBBLEAUDIO_364 = "bubbleAudio_364";
    }
    public class Bubbleaudio_365_wav
    {
        public const string BundleName = "bubbleaudio_365_wav";
        public const string BUBBLEAUDIO_365 = "bubbleAudio_365";
    }
    public class Bubbleaudio_366_wav
    {
        public const string BundleName = "bubbleaudio_366_wav";
        public const string BUBBLEAUDIO_366 = "bubbleAudio_366";
    }
    public class Bubbleaudio_367_wav
    {
        public const string BundleName = "bubbleaudio_367_wav";
        public const string BUBBLEAUDIO_367 = "bubbleAudio_367";
    }
    public class Bubbleaudio_368_wav
    {
        public const string BundleName = "bubbleaudio_368_wav";
        public const string BUBBLEAUDIO_368 = "bubbleAudio_368";
    }
    public class Bubbleaudio_369_wav
    {
        public const string BundleName = "bubbleaudio_369_wav";
        public const string BUBBLEAUDIO_369 = "bubbleAudio_369";
    }
    /// <summary>
    /// This is the last class of the first run. The next class jumps to 417, so a clip number
    /// cannot be found by counting classes from the top of the list.
    /// </summary>
    public class Bubbleaudio_370_wav
    {
        public const string BundleName = "bubbleaudio_370_wav";
        public const string BUBBLEAUDIO_370 = "bubbleAudio_370";
    }
    /// <summary>
    /// The second run holds six classes, 417 through 422, and still uses the wav suffix. A name
    /// such as Bubbleaudio_380_wav does not match any class declared here, so a reference to it
    /// fails to compile.
    /// </summary>
    public class Bubbleaudio_417_wav
    {
        public const string BundleName = "bubbleaudio_417_wav";
        public const string BUBBLEAUDIO_417 = "bubbleAudio_417";
    }
    public class Bubbleaudio_418_wav
    {
        public const string BundleName = "bubbleaudio_418_wav";
        public const string BUBBLEAUDIO_418 = "bubbleAudio_418";
    }
    public class Bubbleaudio_419_wav
    {
        public const string BundleName = "bubbleaudio_419_wav";
        public const string BUBBLEAUDIO_419 = "bubbleAudio_419";
    }
    public class Bubbleaudio_420_wav
    {
        public const string BundleName = "bubbleaudio_420_wav";
        public const string BUBBLEAUDIO_420 = "bubbleAudio_420";
    }
    public class Bubbleaudio_421_wav
    {
        public const string BundleName = "bubbleaudio_421_wav";
        public const string BUBBLEAUDIO_421 = "bubbleAudio_421";
    }
    /// <summary>
    /// This is the last wav entry. After it the numbering jumps again, to 429, and the suffix
    /// changes.
    /// </summary>
    public class Bubbleaudio_422_wav
    {
        public const string BundleName = "bubbleaudio_422_wav";
        public const string BUBBLEAUDIO_422 = "bubbleAudio_422";
    }
    /// <summary>
    /// From here to the end, every class ends in "_mp3" instead of "_wav". This last run holds 96
    /// classes, 429 through 524, with no gaps. The format shows only in the class name and in
    /// BundleName.
    /// </summary>
    public class Bubbleaudio_429_mp3
    {
        /// <summary>
        /// The suffix is part of the BundleName value, so clip 429 lives under
        /// "bubbleaudio_429_mp3". Reading this constant from a class with the wav suffix would give
        /// a different string.
        /// </summary>
        public const string BundleName = "bubbleaudio_429_mp3";
        /// <summary>
        /// The asset value has the same form as in the wav entries: "bubbleAudio_429", with no
        /// suffix. Looking only at this constant, a wav clip and an mp3 clip cannot be told apart;
        /// the format shows only through BundleName.
        /// </summary>
        public const string BUBBLEAUDIO_429 = "bubbleAudio_429";
    }
    public class Bubbleaudio_430_mp3
    {
        public const string BundleName = "bubbleaudio_430_mp3";
        public const string BUBBLEAUDIO_430 = "bubbleAudio_430";
    }
    public class Bubbleaudio_431_mp3
    {
        public const string BundleName = "bubbleaudio_431_mp3";
        public const string BUBBLEAUDIO_431 = "bubbleAudio_431";
    }
    public class Bubbleaudio_432_mp3
    {
        public const string BundleName = "bubbleaudio_432_mp3";
        public const string BUBBLEAUDIO_432 = "bubbleAudio_432";
    }
    public class Bubbleaudio_433_mp3
    {
        public const string BundleName = "bubbleaudio_433_mp3";
        public const string BUBBLEAUDIO_433 = "bubbleAudio_433";
    }
    public class Bubbleaudio_434_mp3
    {
        public const string BundleName = "bubbleaudio_434_mp3";
        public const string BUBBLEAUDIO_434 = "bubbleAudio_434";
    }
    public class Bubbleaudio_435_mp3
    {
        public const string BundleName = "bubbleaudio_435_mp3";
        public const string BUBBLEAUDIO_435 = "bubbleAudio_435";
    }
    public class Bubbleaudio_436_mp3
    {
        public const string BundleName = "bubbleaudio_436_mp3";
        public const string BUBBLEAUDIO_436 = "bubbleAudio_436";
    }
    public class Bubbleaudio_437_mp3
    {
        public const string BundleName = "bubbleaudio_437_mp3";
        public const string BUBBLEAUDIO_437 = "bubbleAudio_437";
    }
    public class Bubbleaudio_438_mp3
    {
        public const string BundleName = "bubbleaudio_438_mp3";
        public const string BUBBLEAUDIO_438 = "bubbleAudio_438";
    }
    public class Bubbleaudio_439_mp3
    {
        public const string BundleName = "bubbleaudio_439_mp3";
        public const string BUBBLEAUDIO_439 = "bubbleAudio_439";
    }
    public class Bubbleaudio_440_mp3
    {
        public const string BundleName = "bubbleaudio_440_mp3";
        public const string BUBBLEAUDIO_440 = "bubbleAudio_440";
    }
    public class Bubbleaudio_441_mp3
    {
        public const string BundleName = "bubbleaudio_441_mp3";
        public const string BUBBLEAUDIO_441 = "bubbleAudio_441";
    }
    public class Bubbleaudio_442_mp3
    {
        public const string BundleName = "bubbleaudio_442_mp3";
        public const string BUBBLEAUDIO_442 = "bubbleAudio_442";
    }
    public class Bubbleaudio_443_mp3
    {
        public const string BundleName = "bubbleaudio_443_mp3";
        public const string BUBBLEAUDIO_443 = "bubbleAudio_443";
    }
    public class Bubbleaudio_444_mp3
    {
        public const string BundleName = "bubbleaudio_444_mp3";
        public const string BUBBLEAUDIO_444 = "bubbleAudio_444";
    }
    public class Bubbleaudio_445_mp3
    {
        public const string BundleName = "bubbleaudio_445_mp3";
        public const string BUBBLEAUDIO_445 = "bubbleAudio_445";
    }
    public class Bubbleaudio_446_mp3
    {
        public const string BundleName = "bubbleaudio_446_mp3";
        public const string BUBBLEAUDIO_446 = "bubbleAudio_446";
    }
    public class Bubbleaudio_447_mp3
    {
        public const string BundleName = "bubbleaudio_447_mp3";
        public const string BUBBLEAUDIO_447 = "bubbleAudio_447";
    }
    public class Bubbleaudio_448_mp3
    {
        public const string BundleName = "bubbleaudio_448_mp3";
        public const string BUBBLEAUDIO_448 = "bubbleAudio_448";
    }
    public class Bubbleaudio_449_mp3
    {
        public const string BundleName = "bubbleaudio_449_mp3";
        public const string BUBBLEAUDIO_449 = "bubbleAudio_449";
    }
    public class Bubbleaudio_450_mp3
    {
        public const string BundleName = "bubbleaudio_450_mp3";
        public const string BUBBLEAUDIO_450 = "bubbleAudio_450";
    }
    /// <summary>
    /// Within the mp3 run, the class for clip N can be written directly as Bubbleaudio_N_mp3. For
    /// example, clip 451 gives BundleName "bubbleaudio_451_mp3" and asset value "bubbleAudio_451".
    /// </summary>
    public class Bubbleaudio_451_mp3
    {
        public const string BundleName = "bubbleaudio_451_mp3";
        public const string BUBBLEAUDIO_451 = "bubbleAudio_451";
    }
    public class Bubbleaudio_452_mp3
    {
        public const string BundleName = "bubbleaudio_452_mp3";
        public const string BUBBLEAUDIO_452 = "bubbleAudio_452";
    }
    public class Bubbleaudio_453_mp3
    {
        public const string BundleName = "bubbleaudio_453_mp3";
        public const string BUBBLEAUDIO_453 = "bubbleAudio_453";
    }
    public class Bubbleaudio_454_mp3
    {
        public const string BundleName = "bubbleaudio_454_mp3";
        public const string BUBBLEAUDIO_454 = "bubbleAudio_454";
    }
    public class Bubbleaudio_455_mp3
    {
        public const string BundleName = "bubbleaudio_455_mp3";
        public const string BUBBLEAUDIO_455 = "bubbleAudio_455";
    }
    public class Bubbleaudio_456_mp3
    {
        public const string BundleName = "bubbleaudio_456_mp3";
        public const string BUBBLEAUDIO_456 = "bubbleAudio_456";
    }
    public class Bubbleaudio_457_mp3
    {
        public const string BundleName = "bubbleaudio_457_mp3";
        public const string BUBBLEAUDIO_457 = "bubbleAudio_457";
    }
    public class Bubbleaudio_458_mp3
    {
        public const string BundleName = "bubbleaudio_458_mp3";
        public const string BUBBLEAUDIO_458 = "bubbleAudio_458";
    }
    public class Bubbleaudio_459_mp3
    {
        public const string BundleName = "bubbleaudio_459_mp3";
        public const string BUBBLEAUDIO_459 = "bubbleAudio_459";
    }
    public class Bubbleaudio_460_mp3
    {
        public const string BundleName = "bubbleaudio_460_mp3";
        public const string BUBBLEAUDIO_460 = "bubbleAudio_460";
    }
    public class Bubbleaudio_461_mp3
    {
        public const string BundleName = "bubbleaudio_461_mp3";
        public const string BUBBLEAUDIO_461 = "bubbleAudio_461";
    }
    public class Bubbleaudio_462_mp3
    {
        public const string BundleName = "bubbleaudio_462_mp3";
        public const string BUBBLEAUDIO_462 = "bubbleAudio_462";
    }
    public class Bubbleaudio_463_mp3
    {
        public const string BundleName = "bubbleaudio_463_mp3";
        public const string BUBBLEAUDIO_463 = "bubbleAudio_463";
    }
    public class Bubbleaudio_464_mp3
    {
        public const string BundleName = "bubbleaudio_464_mp3";
        public const string BUBBLEAUDIO_464 = "bubbleAudio_464";
    }
    public class Bubbleaudio_465_mp3
    {
        public const string BundleName = "bubbleaudio_465_mp3";
        public const string BUBBLEAUDIO_465 = "bubbleAudio_465";
    }
    public class Bubbleaudio_466_mp3
    {
        public const string BundleName = "bubbleaudio_466_mp3";
        public const string BUBBLEAUDIO_466 = "bubbleAudio_466";
    }
    public class Bubbleaudio_467_mp3
    {
        public const string BundleName = "bubbleaudio_467_mp3";
        public const string BUBBLEAUDIO_467 = "bubbleAudio_467";
    }
    public class Bubbleaudio_468_mp3
    {
        public const string BundleName = "bubbleaudio_468_mp3";
        public const string BUBBLEAUDIO_468 = "bubbleAudio_468";
    }
    public class Bubbleaudio_469_mp3
    {
        public const string BundleName = "bubbleaudio_469_mp3";
        public const string BUBBLEAUDIO_469 = "bubbleAudio_469";
    }
    public class Bubbleaudio_470_mp3
    {
        public const string BundleName = "bubbleaudio_470_mp3";
        public const string BUBBLEAUDIO_470 = "bubbleAudio_470";
    }
    public class Bubbleaudio_471_mp3
    {
        public const string BundleName = "bubbleaudio_471_mp3";
        public const string BUBBLEAUDIO_471 = "bubbleAudio_471";
    }
    public class Bubbleaudio_472_mp3
    {
        public const string BundleName = "bubbleaudio_472_mp3";
        public const string BUBBLEAUDIO_472 = "bubbleAudio_472";
    }
    public class Bubbleaudio_473_mp3
    {
        public const string BundleName = "bubbleaudio_473_mp3";
        public const string BUBBLEAUDIO_473 = "bubbleAudio_473";
    }
    public class Bubbleaudio_474_mp3
    {
        public const string BundleName = "bubbleaudio_474_mp3";
        public const string BUBBLEAUDIO_474 = "bubbleAudio_474";
    }
    public class Bubbleaudio_475_mp3
    {
        public const string BundleName = "bubbleaudio_475_mp3";
        public const string BUBBLEAUDIO_475 = "bubbleAudio_475";
    }
    /// <summary>
    /// Across the whole namespace there are 133 classes: 31 in the first run, 6 in the second and
    /// 96 in the third.
    /// </summary>
    public class Bubbleaudio_476_mp3
    {
        public const string BundleName = "bubbleaudio_476_mp3";
        public const string BUBBLEAUDIO_476 = "bubbleAudio_476";
    }
    public class Bubbleaudio_477_mp3
    {
        public const string BundleName = "bubbleaudio_477_mp3";
        public const string BUBBLEAUDIO_477 = "bubbleAudio_477";
    }
    public class Bubbleaudio_478_mp3
    {
        public const string BundleName = "bubbleaudio_478_mp3";
        public const string BUBBLEAUDIO_478 = "bubbleAudio_478";
    }
    public class Bubbleaudio_479_mp3
    {
        public const string BundleName = "bubbleaudio_479_mp3";
        public const string BUBBLEAUDIO_479 = "bubbleAudio_479";
    }
    public class Bubbleaudio_480_mp3
    {
        public const string BundleName = "bubbleaudio_480_mp3";
        public const string BUBBLEAUDIO_480 = "bubbleAudio_480";
    }
    public class Bubbleaudio_481_mp3
    {
        public const string BundleName = "bubbleaudio_481_mp3";
        public const string BUBBLEAUDIO_481 = "bubbleAudio_481";
    }
    public class Bubbleaudio_482_mp3
    {
        public const string BundleName = "bubbleaudio_482_mp3";
        public const string BUBBLEAUDIO_482 = "bubbleAudio_482";
    }
    public class Bubbleaudio_483_mp3
    {
        public const string BundleName = "bubbleaudio_483_mp3";
        public const string BUBBLEAUDIO_483 = "bubbleAudio_483";
    }
    public class Bubbleaudio_484_mp3
    {
        public const string BundleName = "bubbleaudio_484_mp3";
        public const string BUBBLEAUDIO_484 = "bubbleAudio_484";
    }
    public class Bubbleaudio_485_mp3
    {
        public const string BundleName = "bubbleaudio_485_mp3";
        public const string BUBBLEAUDIO_485 = "bubbleAudio_485";
    }
    public class Bubbleaudio_486_mp3
    {
        public const string BundleName = "bubbleaudio_486_mp3";
        public const string BUBBLEAUDIO_486 = "bubbleAudio_486";
    }
    public class Bubbleaudio_487_mp3
    {
        public const string BundleName = "bubbleaudio_487_mp3";
        public const string BUBBLEAUDIO_487 = "bubbleAudio_487";
    }
    public class Bubbleaudio_488_mp3
    {
        public const string BundleName = "bubbleaudio_488_mp3";
        public const string BUBBLEAUDIO_488 = "bubbleAudio_488";
    }
    public class Bubbleaudio_489_mp3
    {
        public const string BundleName = "bubbleaudio_489_mp3";
        public const string BUBBLEAUDIO_489 = "bubbleAudio_489";
    }
    public class Bubbleaudio_490_mp3
    {
        public const string BundleName = "bubbleaudio_490_mp3";
        public const string BUBBLEAUDIO_490 = "bubbleAudio_490";
    }
    public class Bubbleaudio_491_mp3
    {
        public const string BundleName = "bubbleaudio_491_mp3";
        public const string BUBBLEAUDIO_491 = "bubbleAudio_491";
    }
    public class Bubbleaudio_492_mp3
    {
        public const string BundleName = "bubbleaudio_492_mp3";
        public const string BUBBLEAUDIO_492 = "bubbleAudio_492";
    }
    public class Bubbleaudio_493_mp3
    {
        public const string BundleName = "bubbleaudio_493_mp3";
        public const string BUBBLEAUDIO_493 = "bubbleAudio_493";
    }
    public class Bubbleaudio_494_mp3
    {
        public const string BundleName = "bubbleaudio_494_mp3";
        public const string BUBBLEAUDIO_494 = "bubbleAudio_494";
    }
    public class Bubbleaudio_495_mp3
    {
        public const string BundleName = "bubbleaudio_495_mp3";
        public const string BUBBLEAUDIO_495 = "bubbleAudio_495";
    }
    public class Bubbleaudio_496_mp3
    {
        public const string BundleName = "bubbleaudio_496_mp3";
        public const string BUBBLEAUDIO_496 = "bubbleAudio_496";
    }
    public class Bubbleaudio_497_mp3
    {
        public const string BundleName = "bubbleaudio_497_mp3";
        public const string BUBBLEAUDIO_497 = "bubbleAudio_497";
    }
    public class Bubbleaudio_498_mp3
    {
        public const string BundleName = "bubbleaudio_498_mp3";
        public const string BUBBLEAUDIO_498 = "bubbleAudio_498";
    }
    public class Bubbleaudio_499_mp3
    {
        public const string BundleName = "bubbleaudio_499_mp3";
        public const string BUBBLEAUDIO_499 = "bubbleAudio_499";
    }
    /// <summary>
    /// Clip 500 follows the same template as every other entry. The class holds BundleName
    /// "bubbleaudio_500_mp3" and the constant BUBBLEAUDIO_500 with value "bubbleAudio_500".
    /// </summary>
    public class Bubbleaudio_500_mp3
    {
        public const string BundleName = "bubbleaudio_500_mp3";
        public const string BUBBLEAUDIO_500 = "bubbleAudio_500";
    }
    public class Bubbleaudio_501_mp3
    {
        public const string BundleName = "bubbleaudio_501_mp3";
        public const string BUBBLEAUDIO_501 = "bubbleAudio_501";
    }
    public class Bubbleaudio_502_mp3
    {
        public const string BundleName = "bubbleaudio_502_mp3";
        public const string BUBBLEAUDIO_502 = "bubbleAudio_502";
    }
    public class Bubbleaudio_503_mp3
    {
        public const string BundleName = "bubbleaudio_503_mp3";
        public const string BUBBLEAUDIO_503 = "bubbleAudio_503";
    }
    public class Bubbleaudio_504_mp3
    {
        public const string BundleName = "bubbleaudio_504_mp3";
        public const string BUBBLEAUDIO_504 = "bubbleAudio_504";
    }
    public class Bubbleaudio_505_mp3
    {
        public const string BundleName = "bubbleaudio_505_mp3";
        public const string BUBBLEAUDIO_505 = "bubbleAudio_505";
    }
    public class Bubbleaudio_506_mp3
    {
        public const string BundleName = "bubbleaudio_506_mp3";
        public const string BUBBLEAUDIO_506 = "bubbleAudio_506";
    }
    public class Bubbleaudio_507_mp3
    {
        public const string BundleName = "bubbleaudio_507_mp3";
        public const string BUBBLEAUDIO_507 = "bubbleAudio_507";
    }
    public class Bubbleaudio_508_mp3
    {
        public const string BundleName = "bubbleaudio_508_mp3";
        public const string BUBBLEAUDIO_508 = "bubbleAudio_508";
    }
    public class Bubbleaudio_509_mp3
    {
        public const string BundleName = "bubbleaudio_509_mp3";
        public const string BUBBLEAUDIO_509 = "bubbleAudio_509";
    }
    public class Bubbleaudio_510_mp3
    {
        public const string BundleName = "bubbleaudio_510_mp3";
        public const string BUBBLEAUDIO_510 = "bubbleAudio_510";
    }
    public class Bubbleaudio_511_mp3
    {
        public const string BundleName = "bubbleaudio_511_mp3";
        public const string BUBBLEAUDIO_511 = "bubbleAudio_511";
    }
    public class Bubbleaudio_512_mp3
    {
        public const string BundleName = "bubbleaudio_512_mp3";
        public const string BUBBLEAUDIO_512 = "bubbleAudio_512";
    }
    public class Bubbleaudio_513_mp3
    {
        public const string BundleName = "bubbleaudio_513_mp3";
        public const string BUBBLEAUDIO_513 = "bubbleAudio_513";
    }
    public class Bubbleaudio_514_mp3
    {
        public const string BundleName = "bubbleaudio_514_mp3";
        public const string BUBBLEAUDIO_514 = "bubbleAudio_514";
    }
    public class Bubbleaudio_515_mp3
    {
        public const string BundleName = "bubbleaudio_515_mp3";
        public const string BUBBLEAUDIO_515 = "bubbleAudio_515";
    }
    public class Bubbleaudio_516_mp3
    {
        public const string BundleName = "bubbleaudio_516_mp3";
        public const string BUBBLEAUDIO_516 = "bubbleAudio_516";
    }
    public class Bubbleaudio_517_mp3
    {
        public const string BundleName = "bubbleaudio_517_mp3";
        public const string BUBBLEAUDIO_517 = "bubbleAudio_517";
    }
    public class Bubbleaudio_518_mp3
    {
        public const string BundleName = "bubbleaudio_518_mp3";
        public const string BUBBLEAUDIO_518 = "bubbleAudio_518";
    }
    public class Bubbleaudio_519_mp3
    {
        public const string BundleName = "bubbleaudio_519_mp3";
        public const string BUBBLEAUDIO_519 = "bubbleAudio_519";
    }
    public class Bubbleaudio_520_mp3
    {
        public const string BundleName = "bubbleaudio_520_mp3";
        public const string BUBBLEAUDIO_520 = "bubbleAudio_520";
    }
    public class Bubbleaudio_521_mp3
    {
        public const string BundleName = "bubbleaudio_521_mp3";
        public const string BUBBLEAUDIO_521 = "bubbleAudio_521";
    }
    public class Bubbleaudio_522_mp3
    {
        public const string BundleName = "bubbleaudio_522_mp3";
        public const string BUBBLEAUDIO_522 = "bubbleAudio_522";
    }
    public class Bubbleaudio_523_mp3
    {
        public const string BundleName = "bubbleaudio_523_mp3";
        public const string BUBBLEAUDIO_523 = "bubbleAudio_523";
    }
    /// <summary>
    /// This is the last class and the highest clip number, 524. A new entry placed after it keeps
    /// the same template. For clip 525 that means class Bubbleaudio_525_mp3, BundleName
    /// "bubbleaudio_525_mp3", and constant BUBBLEAUDIO_525 with value "bubbleAudio_525".
    /// </summary>
    public class Bubbleaudio_524_mp3
    {
        public const string BundleName = "bubbleaudio_524_mp3";
        /// <summary>
        /// Like every asset constant here, this value differs from its BundleName only by the
        /// capital A and the missing "_mp3" suffix.
        /// </summary>
        public const string BUBBLEAUDIO_524 = "bubbleAudio_524";
    }
}
