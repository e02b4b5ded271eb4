/*
 * Exposes handheld firmware updates over HTTP through two actions that share an injected Flasher
 * and progress observable. The GET action asks the flasher to prepare a firmware record and
 * returns it, or a problem response built from the result's error. The POST action resets the
 * observable, then flashes while passing it the observable's ProgressChanged to report progress.
 * It finishes by calling Error or Done on the observable. Its HTTP response carries no body, so
 * callers learn the outcome from the observable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using jalnodor.Core.HandheldFlasher;
using jalnodor.Core.Utilities;
using jalnodor.Events;
using Microsoft.AspNetCore.Mvc;
using Serilog;


namespace jalnodor.Controllers                                                                        {



[ApiController]
[Route("[controller]")]
public class HandheldController : ControllerBase                                                  {

         private Flasher                       flasher;
         /// <summary>
         /// Reset at the start of every POST, so it holds progress only for the most recent update.
         /// </summary>
         private HandheldUpdateProgressObservable             progressObservable;


                                       public HandheldController                         ( Flasher                       Flasher,
                                                                                           HandheldUpdateProgressObservable             HandheldUpdateProgressObservable ) {
                        flasher = Flasher;
                        progressObservable = HandheldUpdateProgressObservable; }


                                       [HttpGet("updateInfo")]
                 public async Task<ActionResult<FirmwareRecord>> UpdateInfo
                                       ( CancellationToken  cancellationToken ) {
                  try { var result = await flasher . PrepareFlashFirmware
                                       ( cancellationToken );
                        // Force and ForceError are each called only on the branch that matches
                        // IsSuccess.
                        if (  result . IsSuccess )
                           return result .Force ();
                        else return Problem
                                          ( result .ForceError() ); }


                        catch (
                        Exception e ) { Log .Error
                                       ( e, "Unexpected error while updating handheld firmware: {Message}",
                                            e . Message );
                        // Any exception, cancellation included, ends in this generic problem
                        // response, and its detail goes only to the log.
                        return Problem ( "Unexpected error while preparing handheld firmware update" ); }}



                                       [HttpPost("update")]
                 public async Task UpdateHandheld  (                                 CancellationToken  cancellationToken ) {

                  // Resetting before flashing clears an earlier run's state before new progress
                  // arrives.
                  try { progressObservable .          Reset         ();
                        var result = await flasher . FlashFirmware
                                       ( progressObservable .                         ProgressChanged,
                                                                           cancellationToken );
                        if ( !result . IsSuccess ) {  progressObservable .                         Error
                                       ( result .ForceError());
                                                      // Returning here skips Done, so a failed flash never
                                                      // also reports completion.
                                                      return; }

                              progressObservable .          Done          (); }
                        catch
                        (  Exception e ) { Log .            Error
                                       ( e, "Unexpected error while updating handheld firmware: {Message}",
                                            e . Message );
                                                           // A thrown error reports a fixed message instead of
                                                           // the exception text, which is kept in the log.
                                                           progressObservable . Error
                                       ( "Handheld firmware update failed" ); }}}


}
