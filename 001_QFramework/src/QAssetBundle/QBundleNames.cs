/*
 * Maps each asset bundle to its name string and to the name of the asset inside it, as
 * compile-time string constants. Each class holds exactly two constants: BundleName, which is
 * lowercase with the file extension appended after an underscore, and a second constant holding
 * the asset name in its own casing. Callers pass these constants instead of typing literal
 * strings, so a mismatch becomes a missing member at compile time.
 */
namespace QAssetBundle
{
    /// <summary>
    /// This is the only class here that is not part of the numbered audio run.
    /// </summary>
    public class Aibackendconfig_json
    {
        /// <summary>
        /// Because these are const, their values are copied into calling assemblies at compile
        /// time, so changing one requires recompiling its callers.
        /// </summary>
        public const string BundleName = "aibackendconfig_json";
        public const string AIBACKENDCONFIG = "AIBackendConfig";
        
    }
    /// <summary>
    /// Each class from here to the end has the same shape and differs only in the number that
    /// appears in the class name and in both strings.
    /// </summary>
    public class Bubbleaudio_213_wav
    {
        public const string BundleName = "bubbleaudio_213_wav";
        public const string BUBBLEAUDIO_213 = "bubbleAudio_213";
        
    }
    public class Bubbleaudio_214_wav
    {
        public const string BundleName = "bubbleaudio_214_wav";
        public const string BUBBLEAUDIO_214 = "bubbleAudio_214";
        
    }
    public class Bubbleaudio_215_wav
    {
        public const string BundleName = "bubbleaudio_215_wav";
        public const string BUBBLEAUDIO_215 = "bubbleAudio_215";
        
    }
    public class Bubbleaudio_216_wav
    {
        public const string BundleName = "bubbleaudio_216_wav";
        public const string BUBBLEAUDIO_216 = "bubbleAudio_216";
        
    }
    public class Bubbleaudio_217_wav
    {
        public const string BundleName = "bubbleaudio_217_wav";
        public const string BUBBLEAUDIO_217 = "bubbleAudio_217";
        
    }
    public class Bubbleaudio_218_wav
    {
        public const string BundleName = "bubbleaudio_218_wav";
        public const string BUBBLEAUDIO_218 = "bubbleAudio_218";
        
    }
    public class Bubbleaudio_219_wav
    {
        public const string BundleName = "bubbleaudio_219_wav";
        public const string BUBBLEAUDIO_219 = "bubbleAudio_219";
        
    }
    public class Bubbleaudio_220_wav
    {
        public const string BundleName = "bubbleaudio_220_wav";
        public const string BUBBLEAUDIO_220 = "bubbleAudio_220";
        
    }
    public class Bubbleaudio_221_wav
    {
        public const string BundleName = "bubbleaudio_221_wav";
        public const string BUBBLEAUDIO_221 = "bubbleAudio_221";
        
    }
    public class Bubbleaudio_222_wav
    {
        public const string BundleName = "bubbleaudio_222_wav";
        public const string BUBBLEAUDIO_222 = "bubbleAudio_222";
        
    }
    public class Bubbleaudio_223_wav
    {
        public const string BundleName = "bubbleaudio_223_wav";
        public const string BUBBLEAUDIO_223 = "bubbleAudio_223";
        
    }
    public class Bubbleaudio_224_wav
    {
        public const string BundleName = "bubbleaudio_224_wav";
        public const string BUBBLEAUDIO_224 = "bubbleAudio_224";
        
    }
    public class Bubbleaudio_225_wav
    {
        public const string BundleName = "bubbleaudio_225_wav";
        public const string BUBBLEAUDIO_225 = "bubbleAudio_225";
        
    }
    public class Bubbleaudio_226_wav
    {
        public const string BundleName = "bubbleaudio_226_wav";
        public const string BUBBLEAUDIO_226 = "bubbleAudio_226";
        
    }
    public class Bubbleaudio_227_wav
    {
        public const string BundleName = "bubbleaudio_227_wav";
        public const string BUBBLEAUDIO_227 = "bubbleAudio_227";
        
    }
    public class Bubbleaudio_228_wav
    {
        public const string BundleName = "bubbleaudio_228_wav";
        public const string BUBBLEAUDIO_228 = "bubbleAudio_228";
        
    }
    public class Bubbleaudio_229_wav
    {
        public const string BundleName = "bubbleaudio_229_wav";
        public const string BUBBLEAUDIO_229 = "bubbleAudio_229";
        
    }
    public class Bubbleaudio_230_wav
    {
        public const string BundleName = "bubbleaudio_230_wav";
        public const string BUBBLEAUDIO_230 = "bubbleAudio_230";
        
    }
    public class Bubbleaudio_231_wav
    {
        public const string BundleName = "bubbleaudio_231_wav";
        public const string BUBBLEAUDIO_231 = "bubbleAudio_231";
        
    }
    /// <summary>
    /// The numbering jumps from 231 to 242 here, and no classes are declared for the numbers in
    /// between.
    /// </summary>
    public class Bubbleaudio_242_wav
    {
        public const string BundleName = "bubbleaudio_242_wav";
        public const string BUBBLEAUDIO_242 = "bubbleAudio_242";
        
    }
    public class Bubbleaudio_243_wav
    {
        public const string BundleName = "bubbleaudio_243_wav";
        public const string BUBBLEAUDIO_243 = "bubbleAudio_243";
        
    }
    public class Bubbleaudio_244_wav
    {
        public const string BundleName = "bubbleaudio_244_wav";
        public const string BUBBLEAUDIO_244 = "bubbleAudio_244";
        
    }
    public class Bubbleaudio_245_wav
    {
        public const string BundleName = "bubbleaudio_245_wav";
        public const string BUBBLEAUDIO_245 = "bubbleAudio_245";
        
    }
    public class Bubbleaudio_246_wav
    {
        public const string BundleName = "bubbleaudio_246_wav";
        public const string BUBBLEAUDIO_246 = "bubbleAudio_246";
        
    }
    public class Bubbleaudio_247_wav
    {
        public const string BundleName = "bubbleaudio_247_wav";
        public const string BUBBLEAUDIO_247 = "bubbleAudio_247";
        
    }
    public class Bubbleaudio_248_wav
    {
        public const string BundleName = "bubbleaudio_248_wav";
        public const string BUBBLEAUDIO_248 = "bubbleAudio_248";
        
    }
    public class Bubbleaudio_249_wav
    {
        public const string BundleName = "bubbleaudio_249_wav";
        public const string BUBBLEAUDIO_249 = "bubbleAudio_249";
        
    }
    public class Bubbleaudio_250_wav
    {
        public const string BundleName = "bubbleaudio_250_wav";
        public const string BUBBLEAUDIO_250 = "bubbleAudio_250";
        
    }
    public class Bubbleaudio_251_wav
    {
        public const string BundleName = "bubbleaudio_251_wav";
        public const string BUBBLEAUDIO_251 = "bubbleAudio_251";
        
    }
    public class Bubbleaudio_252_wav
    {
        public const string BundleName = "bubbleaudio_252_wav";
        public const string BUBBLEAUDIO_252 = "bubbleAudio_252";
        
    }
    public class Bubbleaudio_253_wav
    {
        public const string BundleName = "bubbleaudio_253_wav";
        public const string BUBBLEAUDIO_253 = "bubbleAudio_253";
        
    }
    public class Bubbleaudio_254_wav
    {
        public const string BundleName = "bubbleaudio_254_wav";
        public const string BUBBLEAUDIO_254 = "bubbleAudio_254";
        
    }
    public class Bubbleaudio_255_wav
    {
        public const string BundleName = "bubbleaudio_255_wav";
        public const string BUBBLEAUDIO_255 = "bubbleAudio_255";
        
    }
    public class Bubbleaudio_256_wav
    {
        public const string BundleName = "bubbleaudio_256_wav";
        public const string BUBBLEAUDIO_256 = "bubbleAudio_256";
        
    }
    public class Bubbleaudio_257_wav
    {
        public const string BundleName = "bubbleaudio_257_wav";
        public const string BUBBLEAUDIO_257 = "bubbleAudio_257";
        
    }
    public class Bubbleaudio_258_wav
    {
        public const string BundleName = "bubbleaudio_258_wav";
        public const string BUBBLEAUDIO_258 = "bubbleAudio_258";
        
    }
    public class Bubbleaudio_259_wav
    {
        public const string BundleName = "bubbleaudio_259_wav";
        public const string BUBBLEAUDIO_259 = "bubbleAudio_259";
        
    }
    public class Bubbleaudio_260_wav
    {
        public const string BundleName = "bubbleaudio_260_wav";
        public const string BUBBLEAUDIO_260 = "bubbleAudio_260";
        
    }
    public class Bubbleaudio_261_wav
    {
        public const string BundleName = "bubbleaudio_261_wav";
        public const string BUBBLEAUDIO_261 = "bubbleAudio_261";
        
    }
    public class Bubbleaudio_262_wav
    {
        public const string BundleName = "bubbleaudio_262_wav";
        public const string BUBBLEAUDIO_262 = "bubbleAudio_262";
        
    }
    public class Bubbleaudio_263_wav
    {
        public const string BundleName = "bubbleaudio_263_wav";
        public const string BUBBLEAUDIO_263 = "bubbleAudio_263";
        
    }
    public class Bubbleaudio_264_wav
    {
        public const string BundleName = "bubbleaudio_264_wav";
        public const string BUBBLEAUDIO_264 = "bubbleAudio_264";
        
    }
    public class Bubbleaudio_265_wav
    {
        public const string BundleName = "bubbleaudio_265_wav";
        public const string BUBBLEAUDIO_265 = "bubbleAudio_265";
        
    }
    public class Bubbleaudio_266_wav
    {
        public const string BundleName = "bubbleaudio_266_wav";
        public const string BUBBLEAUDIO_266 = "bubbleAudio_266";
        
    }
    public class Bubbleaudio_267_wav
    {
        public const string BundleName = "bubbleaudio_267_wav";
        public const string BUBBLEAUDIO_267 = "bubbleAudio_267";
        
    }
    public class Bubbleaudio_268_wav
    {
        public const string BundleName = "bubbleaudio_268_wav";
        public const string BUBBLEAUDIO_268 = "bubbleAudio_268";
        
    }
    public class Bubbleaudio_269_wav
    {
        public const string BundleName = "bubbleaudio_269_wav";
        public const string BUBBLEAUDIO_269 = "bubbleAudio_269";
        
    }
    public class Bubbleaudio_270_wav
    {
        public const string BundleName = "bubbleaudio_270_wav";
        public const string BUBBLEAUDIO_270 = "bubbleAudio_270";
        
    }
    public class Bubbleaudio_271_wav
    {
        public const string BundleName = "bubbleaudio_271_wav";
        public const string BUBBLEAUDIO_271 = "bubbleAudio_271";
        
    }
    public class Bubbleaudio_272_wav
    {
        public const string BundleName = "bubbleaudio_272_wav";
        public const string BUBBLEAUDIO_272 = "bubbleAudio_272";
        
    }
    public class Bubbleaudio_273_wav
    {
        public const string BundleName = "bubbleaudio_273_wav";
        public const string BUBBLEAUDIO_273 = "bubbleAudio_273";
        
    }
    public class Bubbleaudio_274_wav
    {
        public const string BundleName = "bubbleaudio_274_wav";
        public const string BUBBLEAUDIO_274 = "bubbleAudio_274";
        
    }
    public class Bubbleaudio_275_wav
    {
        public const string BundleName = "bubbleaudio_275_wav";
        public const string BUBBLEAUDIO_275 = "bubbleAudio_275";
        
    }
    public class Bubbleaudio_276_wav
    {
        public const string BundleName = "bubbleaudio_276_wav";
        public const string BUBBLEAUDIO_276 = "bubbleAudio_276";
        
    }
    public class Bubbleaudio_277_wav
    {
        public const string BundleName = "bubbleaudio_277_wav";
        public const string BUBBLEAUDIO_277 = "bubbleAudio_277";
        
    }
    public class Bubbleaudio_278_wav
    {
        public const string BundleName = "bubbleaudio_278_wav";
        public const string BUBBLEAUDIO_278 = "bubbleAudio_278";
        
    }
    public class Bubbleaudio_279_wav
    {
        public const string BundleName = "bubbleaudio_279_wav";
        public const string BUBBLEAUDIO_279 = "bubbleAudio_279";
        
    }
    public class Bubbleaudio_280_wav
    {
        public const string BundleName = "bubbleaudio_280_wav";
        public const string BUBBLEAUDIO_280 = "bubbleAudio_280";
        
    }
    public class Bubbleaudio_281_wav
    {
        public const string BundleName = "bubbleaudio_281_wav";
        public const string BUBBLEAUDIO_281 = "bubbleAudio_281";
        
    }
    public class Bubbleaudio_282_wav
    {
        public const string BundleName = "bubbleaudio_282_wav";
        public const string BUBBLEAUDIO_282 = "bubbleAudio_282";
        
    }
    public class Bubbleaudio_283_wav
    {
        public const string BundleName = "bubbleaudio_283_wav";
        public const string BUBBLEAUDIO_283 = "bubbleAudio_283";
        
    }
    public class Bubbleaudio_284_wav
    {
        public const string BundleName = "bubbleaudio_284_wav";
        public const string BUBBLEAUDIO_284 = "bubbleAudio_284";
        
    }
    public class Bubbleaudio_285_wav
    {
        public const string BundleName = "bubbleaudio_285_wav";
        public const string BUBBLEAUDIO_285 = "bubbleAudio_285";
        
    }
    public class Bubbleaudio_286_wav
    {
        public const string BundleName = "bubbleaudio_286_wav";
        public const string BUBBLEAUDIO_286 = "bubbleAudio_286";
        
    }
    public class Bubbleaudio_287_wav
    {
        public const string BundleName = "bubbleaudio_287_wav";
        public const string BUBBLEAUDIO_287 = "bubbleAudio_287";
        
    }
    public class Bubbleaudio_288_wav
    {
        public const string BundleName = "bubbleaudio_288_wav";
        public const string BUBBLEAUDIO_288 = "bubbleAudio_288";
        
    }
    public class Bubbleaudio_289_wav
    {
        public const string BundleName = "bubbleaudio_289_wav";
        public const string BUBBLEAUDIO_289 = "bubbleAudio_289";
        
    }
    public class Bubbleaudio_290_wav
    {
        public const string BundleName = "bubbleaudio_290_wav";
        public const string BUBBLEAUDIO_290 = "bubbleAudio_290";
        
    }
    public class Bubbleaudio_291_wav
    {
        public const string BundleName = "bubbleaudio_291_wav";
        public const string BUBBLEAUDIO_291 = "bubbleAudio_291";
        
    }
    public class Bubbleaudio_292_wav
    {
        public const string BundleName = "bubbleaudio_292_wav";
        public const string BUBBLEAUDIO_292 = "bubbleAudio_292";
        
    }
    public class Bubbleaudio_293_wav
    {
        public const string BundleName = "bubbleaudio_293_wav";
        public const string BUBBLEAUDIO_293 = "bubbleAudio_293";
        
    }
    public class Bubbleaudio_294_wav
    {
        public const string BundleName = "bubbleaudio_294_wav";
        public const string BUBBLEAUDIO_294 = "bubbleAudio_294";
        
    }
    public class Bubbleaudio_295_wav
    {
        public const string BundleName = "bubbleaudio_295_wav";
        public const string BUBBLEAUDIO_295 = "bubbleAudio_295";
        
    }
    public class Bubbleaudio_296_wav
    {
        public const string BundleName = "bubbleaudio_296_wav";
        public const string BUBBLEAUDIO_296 = "bubbleAudio_296";
        
    }
    public class Bubbleaudio_297_wav
    {
        public const string BundleName = "bubbleaudio_297_wav";
        public const string BUBBLEAUDIO_297 = "bubbleAudio_297";
        
    }
    public class Bubbleaudio_298_wav
    {
        public const string BundleName = "bubbleaudio_298_wav";
        public const string BUBBLEAUDIO_298 = "bubbleAudio_298";
        
    }
    public class Bubbleaudio_299_wav
    {
        public const string BundleName = "bubbleaudio_299_wav";
        public const string BUBBLEAUDIO_299 = "bubbleAudio_299";
        
    }
    public class Bubbleaudio_300_wav
    {
        public const string BundleName = "bubbleaudio_300_wav";
        public const string BUBBLEAUDIO_300 = "bubbleAudio_300";
        
    }
    public class Bubbleaudio_301_wav
    {
        public const string BundleName = "bubbleaudio_301_wav";
        public const string BUBBLEAUDIO_301 = "bubbleAudio_301";
        
    }
    public class Bubbleaudio_302_wav
    {
        public const string BundleName = "bubbleaudio_302_wav";
        public const string BUBBLEAUDIO_302 = "bubbleAudio_302";
        
    }
    public class Bubbleaudio_303_wav
    {
        public const string BundleName = "bubbleaudio_303_wav";
        public const string BUBBLEAUDIO_303 = "bubbleAudio_303";
        
    }
    public class Bubbleaudio_304_wav
    {
        public const string BundleName = "bubbleaudio_304_wav";
        public const string BUBBLEAUDIO_304 = "bubbleAudio_304";
        
    }
    public class Bubbleaudio_305_wav
    {
        public const string BundleName = "bubbleaudio_305_wav";
        public const string BUBBLEAUDIO_305 = "bubbleAudio_305";
        
    }
    public class Bubbleaudio_306_wav
    {
        public const string BundleName = "bubbleaudio_306_wav";
        public const string BUBBLEAUDIO_306 = "bubbleAudio_306";
        
    }
    public class Bubbleaudio_307_wav
    {
        public const string BundleName = "bubbleaudio_307_wav";
        public const string BUBBLEAUDIO_307 = "bubbleAudio_307";
        
    }
    public class Bubbleaudio_308_wav
    {
        public const string BundleName = "bubbleaudio_308_wav";
        public const string BUBBLEAUDIO_308 = "bubbleAudio_308";
        
    }
    public class Bubbleaudio_309_wav
    {
        public const string BundleName = "bubbleaudio_309_wav";
        public const string BUBBLEAUDIO_309 = "bubbleAudio_309";
        
    }
    public class Bubbleaudio_310_wav
    {
        public const string BundleName = "bubbleaudio_310_wav";
        public const string BUBBLEAUDIO_310 = "bubbleAudio_310";
        
    }
    public class Bubbleaudio_311_wav
    {
        public const string BundleName = "bubbleaudio_311_wav";
        public const string BUBBLEAUDIO_311 = "bubbleAudio_311";
        
    }
    public class Bubbleaudio_312_wav
    {
        public const string BundleName = "bubbleaudio_312_wav";
        public const string BUBBLEAUDIO_312 = "bubbleAudio_312";
        
    }
    public class Bubbleaudio_313_wav
    {
        public const string BundleName = "bubbleaudio_313_wav";
        public const string BUBBLEAUDIO_313 = "bubbleAudio_313";
        
    }
    public class Bubbleaudio_314_wav
    {
        public const string BundleName = "bubbleaudio_314_wav";
        public const string BUBBLEAUDIO_314 = "bubbleAudio_314";
        
    }
    public class Bubbleaudio_315_wav
    {
        public const string BundleName = "bubbleaudio_315_wav";
        public const string BUBBLEAUDIO_315 = "bubbleAudio_315";
        
    }
    public class Bubbleaudio_316_wav
    {
        public const string BundleName = "bubbleaudio_316_wav";
        public const string BUBBLEAUDIO_316 = "bubbleAudio_316";
        
    }
    public class Bubbleaudio_317_wav
    {
        public const string BundleName = "bubbleaudio_317_wav";
        public const string BUBBLEAUDIO_317 = "bubbleAudio_317";
        
    }
    public class Bubbleaudio_318_wav
    {
        public const string BundleName = "bubbleaudio_318_wav";
        public const string BUBBLEAUDIO_318 = "bubbleAudio_318";
        
    }
    public class Bubbleaudio_319_wav
    {
        public const string BundleName = "bubbleaudio_319_wav";
        public const string BUBBLEAUDIO_319 = "bubbleAudio_319";
        
    }
    public class Bubbleaudio_320_wav
    {
        public const string BundleName = "bubbleaudio_320_wav";
        public const string BUBBLEAUDIO_320 = "bubbleAudio_320";
        
    }
    public class Bubbleaudio_321_wav
    {
        public const string BundleName = "bubbleaudio_321_wav";
        public const string BUBBLEAUDIO_321 = "bubbleAudio_321";
        
    }
    public class Bubbleaudio_322_wav
    {
        public const string BundleName = "bubbleaudio_322_wav";
        public const string BUBBLEAUDIO_322 = "bubbleAudio_322";
        
    }
    public class Bubbleaudio_323_wav
    {
        public const string BundleName = "bubbleaudio_323_wav";
        public const string BUBBLEAUDIO_323 = "bubbleAudio_323";
        
    }
    public class Bubbleaudio_324_wav
    {
        public const string BundleName = "bubbleaudio_324_wav";
        public const string BUBBLEAUDIO_324 = "bubbleAudio_324";
        
    }
    public class Bubbleaudio_325_wav
    {
        public const string BundleName = "bubbleaudio_325_wav";
        public const string BUBBLEAUDIO_325 = "bubbleAudio_325";
        
    }
    public class Bubbleaudio_326_wav
    {
        public const string BundleName = "bubbleaudio_326_wav";
        public const string BUBBLEAUDIO_326 = "bubbleAudio_326";
        
    }
    public class Bubbleaudio_327_wav
    {
        public const string BundleName = "bubbleaudio_327_wav";
        public const string BUBBLEAUDIO_327 = "bubbleAudio_327";
        
    }
    public class Bubbleaudio_328_wav
    {
        public const string BundleName = "bubbleaudio_328_wav";
        public const string BUBBLEAUDIO_328 = "bubbleAudio_328";
        
    }
    public class Bubbleaudio_329_wav
    {
        public const string BundleName = "bubbleaudio_329_wav";
        public const string BUBBLEAUDIO_329 = "bubbleAudio_329";
        
    }
    public class Bubbleaudio_330_wav
    {
        public const string BundleName = "bubbleaudio_330_wav";
        public const string BUBBLEAUDIO_330 = "bubbleAudio_330";
        
    }
    public class Bubbleaudio_331_wav
    {
        public const string BundleName = "bubbleaudio_331_wav";
        public const string BUBBLEAUDIO_331 = "bubbleAudio_331";
        
    }
    public class Bubbleaudio_332_wav
    {
        public const string BundleName = "bubbleaudio_332_wav";
        public const string BUBBLEAUDIO_332 = "bubbleAudio_332";
        
    }
    public class Bubbleaudio_333_wav
    {
        public const string BundleName = "bubbleaudio_333_wav";
        public const string BUBBLEAUDIO_333 = "bubbleAudio_333";
        
    }
    public class Bubbleaudio_334_wav
    {
        public const string BundleName = "bubbleaudio_334_wav";
        public const string BUBBLEAUDIO_334 = "bubbleAudio_334";
        
    }
    public class Bubbleaudio_335_wav
    {
        public const string BundleName = "bubbleaudio_335_wav";
        public const string BUBBLEAUDIO_335 = "bubbleAudio_335";
        
    }
    public class Bubbleaudio_336_wav
    {
        public const string BundleName = "bubbleaudio_336_wav";
        public const string BUBBLEAUDIO_336 = "bubbleAudio_336";
        
    }
    public class Bubbleaudio_337_wav
    {
        public const string BundleName = "bubbleaudio_337_wav";
        public const string BUBBLEAUDIO_337 = "bubbleAudio_337";
        
    }
    public class Bubbleaudio_338_wav
    {
        public const string BundleName = "bubbleaudio_338_wav";
        public const string BUBBLEAUDIO_338 = "bubbleAudio_338";
        
    }
    /// <summary>
    /// This is the last class in the run, so new entries of the same kind follow this shape and go
    /// after it.
    /// </summary>
    public class Bubbleaudio_339_wav
    {
        public const string BundleName = "bubbleaudio_339_wav";
        public const string BUBBLEAUDIO_339 = "bubbleAudio_339";
        
    }
}
