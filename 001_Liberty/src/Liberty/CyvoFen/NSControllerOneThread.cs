/*
 * Controls a print engine over TCP by sending it Tcl text. The constructor probes the engine's
 * command port, registers a set of Tcl procedures through a DeftclHandler on port 7361, and then
 * opens a CommunicationController on port 7359. That controller's initialization callback sends
 * further procedures and starts two engine-side daemon loops. From then on, every command goes
 * through sendCommand, readParameterValue, executeScript or addCustomFwFunction, which wrap the
 * text with a priority and pass it to communicationController. The nested helper classes turn UI
 * actions into those calls and often invoke procedures defined here by name. Many procedures share
 * engine variables such as R2R_Blocking_Maintenance, Safe_to_pause, EnablePauseDaemon and
 * EnableTimeoutDaemon, so the order in which they are defined, started and toggled matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using Communicator;
using static Liberty.MainController;

namespace Liberty.CyvoFen
{
    /// <summary>
    /// Singleton reached through Instance; the only constructor is private and is called only from
    /// that getter, so at most one controller exists and each helper object refers back to it.
    /// </summary>
    class NSControllerOneThread
    {
        private bool WANT_RESPONSE = true;
        /// <summary>
        /// Shared log4net logger named PrintEngine; the nested classes also write their raw
        /// readings to it at debug level.
        /// </summary>
        readonly static ILog log = LogManager.GetLogger("PrintEngine");
        private ConcurrentPriorityQueue<string, int> CommandQueue = new ConcurrentPriorityQueue<string, int>();

        private AutoResetEvent NewCommandInQueue = new AutoResetEvent(false);

        public static string CyvoFenIPAddress;
        private int receiveTimeout = 10000;
        private bool NO_RESPONSE;
        public CommunicationController communicationController;
        private TcpClient TCL_ClientSocket;
        private NetworkStream TCL_Stream;
        private StreamWriter TCL_Stream_To_Engine;
        private StreamReader TCL_Stream_From_Engine;
        private static System.IO.Ports.SerialPort comPort;
        private Thread DispatcherThread;
        /// <summary>
        /// Helper objects are left null until their getter first runs; after that the same object
        /// is returned on every call.
        /// </summary>
        private Maintenance maintenance;
        private Cutter cutter;
        private PaperPath paperPath;
        private JobControl jobControl;
        private ConfigurationControl configurationControl;
        private Consumables consumables;
        private PrintEngineController printEngine;

        private static Mutex sendReceiveLock;

        private static int CommandID = 0;

        /// <summary>
        /// Builds the engine's procedure set over port 7361. It returns without doing anything when
        /// the port does not answer within the 5 second probe of checkIfConnectionIsAvailable.
        /// Routines are queued with addRoutine in the order below. isDeftclUpToDate is asked before
        /// commitChanges, and the handler is disposed at the end. The constructor runs this before
        /// opening the command connection, so names used later by InitializationFunctions and the
        /// nested classes (ss_goto, wait4Online, MyDbg, the timeout daemon) are committed first.
        /// </summary>
        private void handleDefTcl()
        {        
            if (!checkIfConnectionIsAvailable(ConfigFileHandler.NS_IP_Address, 7361))
            {
                ApplicationLogger.Info("Deftcl handler unable to connecto to engine!");
                return;
            }

            EngineLogger engineLog = new EngineLogger();
            // The TCP_Client here gets 2000 as its last argument, while the command connection
            // built in the constructor passes 500 in that position.
            DeftclHandler deftcl = new DeftclHandler(new TCP_Client(engineLog, ConfigFileHandler.NS_IP_Address, 7361, 2000),engineLog);

                // _execute evaluates its remaining arguments and wraps the result as
                // <<<result>>>@guid@ plus a newline; a Tcl error inside eval yields the text Error
                // instead. Example: _execute 42 expr 1+1 returns <<<2>>>@42@. The constructor also
                // sends this body over the command connection.
                deftcl.addRoutine(
                        @"proc _execute { guid args  } { 
                                            
                                            set retval ""Error>>>""
                                            catch { set retval ""[eval $args]>>>"" }
                                            set retval ""<<<$retval@$guid@""
                                            return ""$retval\n""
                                        } "
                         );

                // Returns the sled's current x position without moving whenever
                // R2R_Blocking_Maintenance exists and is 1, which ss_goto_r2r works around.
                // Otherwise it returns early in three cases: an empty target, a target already
                // reached with the sled up, and cap while maint_pzblocked? holds. home and eject
                // have their own calls. Any other target marks the position unknown, then lowers,
                // moves and raises the sled under maint_lock before recording the new position.
                // Reaching print adds a -4000 then +4000 fast move, 50 ms apart.
                deftcl.addRoutine(@" proc ss_goto { { newpos """" } } {
                        #HELP Move maintenance sled to one of 'cap', 'print', 'wipe', 'eject', <microns>.
                        #HELP This will lower the sled as necessary. The sled will be raised once in
                        #HELP position. Absolute position in microns can be given instead of named position.
                        #HELP Always returns x position, unless it fails and returns empty (or errors).
                        #APILEVEL 1
                            if { [catch {getvar R2R_Blocking_Maintenance}] ==0 && [getvar R2R_Blocking_Maintenance] == 1 } {
                                DBG_MSG 2 ""sdk"" ""ss_goto: skipping""
                                return [ss_pos x]
                            } else {
                                set oldPos [ss_pos x]
                                if {$newpos==""""} { return $oldPos }
                                if [expr {($newpos==$oldPos) && ([ss_pos y]==""up"")}] { return $oldPos }
                                if [expr {$newpos==""cap"" && [maint_pzblocked?] }] {
                                    DBG_MSG 2 ""maint"" ""media present, not capping""
                                    expire_start capcheck
                                    return $oldPos
                                }
                                if {$newpos==""home"" } { ss_home;  return ""home""  }
                                if {$newpos==""eject""} { ss_eject; return ""eject"" }
                                maint_lock {
                                    upvar newpos newpos up up oldPos oldPos
                                    ss_pos x unknown
                                    ss_down
                                    ss_sled  $newpos    $oldPos
                                    ss_up
                                    ss_pos x $newpos
                                }
                                if {$newpos==""print"" } { 
                                    _ss_fast_move [_sled_enc -4000]
                                    sleep 50
                                    _ss_fast_move [_sled_enc 4000]
                                }
                                return $newpos
                            }
                        }
                                                        " );

                //"Wait for the Engine":
                deftcl.addRoutine(@"proc wait4Online { } {
	                                    while  { [ engine_status ] != ""0x04800100"" } {
		                                    sleep 100
	                                    }
                                    }
	
                                  ");

             // Returns 1 when the raw reading from a2dread 3 1 is below Media_present_treshold.
             // The variable is created as 200 the first time getvar fails, and
             // setEntrySensorThreshold overwrites it. Example: a raw 150 with the default gives 1,
             // a raw 250 gives 0. CustomCut, pp_unfeed_paper, pp_retract_to_entry_custom and
             // PaperPath.IsPaperPresent all rely on this 1/0 result, and
             // PaperPath.EntrySensorRawValue reads the same raw channel.
             deftcl.addRoutine(@"proc pp_media_present { {threshold ""200""} } {
                                 #HELP Check to see if media present.
                                 #APILEVEL 0
                                   if { [catch { getvar Media_present_treshold }] == 1 } {
		                                setvar Media_present_treshold 200
	                                }
 
                                     return [expr { [a2dread 3 1] < [getvar Media_present_treshold] }]

                                 }
                                  ");

            // MAINT tick: each blocking condition sets maint_reason and returns. Only when all
            // checks pass, including closing the ink valve, is maint_reason cleared and STANDBY
            // entered. A failure counter at 3 or more ends in maint_fail_permanent. While
            // R2R_Blocking_Maintenance is 1, the cap check is skipped with cap_ok forced to 1, and
            // the sled does not have to be at cap up. This lets roll-to-roll mode leave MAINT with
            // the sled elsewhere, provided the clamshell is closed.
            deftcl.addRoutine(@"        # Periodic tick logic for MAINT state.
                                        # Returns new state (or empty). If you add any new conditions for going to MAINT
                                        # state you will probably need to add a check here to see if the condition
                                        # is still in effect so we do not leave MAINT state immediately.
                                        proc _maint_block { } {
                                            # To prevent dirty power up with deprimed condition but [ph_primed?] return 1
                                            if ![ph_ok?] {
                                                if { [getvar _ph_primed] != [ph_primed?] } {
                                                    setvar _ph_primed [ph_primed?]
                                                    _nvm_flush
                                                }
                                            }

                                            # clear existing errors
                                            _maint_to_MAINT? 0

                                            # Check for things that are so bad we don't even want to keep trying.
                                            # For now, these can't be cleared without reboot.
                                            if {[getvar _ss_home_failed]>=3} {
                                                return [maint_fail_permanent ""maint_sled_home failed three times in a row""] }
                                            if {[getvar _ss_lift_failed]>=3} {
                                                return [maint_fail_permanent ""maint lift failed three times in a row""] }
                                            if {[getvar _ids_valve_failed]>=3} {
                                                return [maint_fail_permanent ""ids valve failed three times in a row""] }
                                            if {[getvar _cutter_failed]>=3} {
                                                return [maint_fail_permanent ""cutter failed three times in a row""] }

                                            if { [catch { getvar R2R_Blocking_Maintenance }] == 1 } {
                                                setvar R2R_Blocking_Maintenance 0
                                                }

                                            # Do active fixes here (lss1 bus is not required)
                                            if { [getvar R2R_Blocking_Maintenance] == 0 } {
                                                set cap_ok    0
                                                maint_lock {
                                                    upvar cap_ok cap_ok
                                                    set cap_ok    [_maint_capcheck]
                                                }
                                            } else {
                                                set cap_ok    1
                                            }

                                            # any of these prevent us from leaving ""MAINT"" state
                                            # check lid/cap first so we can set _uncapped
                                            # this has to take care of R2R mode
                                            if [expr { [expr {([ss_pos] != ""cap up"") && ([getvar R2R_Blocking_Maintenance] == 0) }] || ![clamshell_closed?] }] {
                                                # Reset Tickmark Prescan
                                                setvar _uncapped 1
                                                setvar maint_reason ""uncapped printhead or clamshell open""
                                                return
                                            }
                                            if ![ph_ok?]    { setvar maint_reason ""printhead error""; return }
                                            if ![ids_ok?]   { setvar maint_reason ""ink error"";       return }
                                            if {!$cap_ok}   { setvar maint_reason ""couldn't cap"";    return }

                                            # Do active fixes (lss1 bus is required) after [ids_ok?] checking
                                            # to prevent unnecessary ids_update
                                            # ids_valve will call ""ids_ok? 1"" to update qa
                                            set valve_err 1
                                            maint_lss1_lock {
                                                upvar valve_err valve_err
                                                set valve_err [catch_verbose { ids_valve closed }]
                                            }

                                            if {$valve_err} { setvar maint_reason ""ink valve error""; return }

                                            # If made it this far, everything is okay
                                            setvar maint_reason """"
                                            maint_state    ""STANDBY""
                                        }
                                ");

            // STANDBY tick: returns to MAINT when the sled is not at cap up, unless
            // R2R_Blocking_Maintenance is 1. Of the three standby maintenances, the done flag lets
            // only the first due one run per tick, in the order wipe, flush, pinch. Every
            // _standby_maint? test is still evaluated.
            deftcl.addRoutine(@"proc _standby_block { } {
                                        maint_abort 0 ;     # reset abort requests
                                        if [expire_check job_done_pinch] {
                                            if {[nvm_getset ids_valve_idle]==""cycle""} { 
                                                maint_lss1_lock { ids_valve idle }
                                            }
                                        }
                                        if [expire_check job_done_longterm] {
                                            if ![maint_disable job_done] { catch_verbose { maint_longterm_standby } }
                                        }
                                        if { [ expr {([ss_pos] != ""cap up"") && ([getvar R2R_Blocking_Maintenance] == 0) } ] } { return [maint_state ""MAINT""] }
                                        if [expire_check wipe_xfer] { wipe_xfer_if_useful }

                                        # Check for the three standby maints, which override 'lesser' ones
                                        # wipe wins, then flush, then pinch. Still check each so the expire
                                        # timers can expire properly.
                                        if [expire_check standby_maint] {
                                            set done 0
                                            if [_standby_maint? openink standby_wipe] {
                                                if {!$done} {
                                                    DBG_MSG 1 ""maint"" ""<standby_wipe>""
                                                    maint_lss1_lock {
                                                        evtlog maint  standby_wipe 1
                                                        catch_verbose {
                                                            ids_valve     openink
                                                            wipe_basic;   wipe_xfer
                                                        }
                                                        # Standby maintenance Wipe, ~20 spits
                                                        if {[ss_goto cap] == ""cap""} { ph_spit_k2 Standby-Wipe }
                                                        ids_valve     idle
                                                        ph_spit       5
                                                        evtlog maint  standby_wipe 0
                                                    }
                                                    set done      1
                                                }
                                            }
                                            if [_standby_maint? openink standby_flush] {
                                                if {!$done} {
                                                    DBG_MSG 1 ""maint"" ""<standby_flush>""
                                                    maint_lss1_lock {
                                                        evtlog maint  standby_flush 1
                                                        ids_valve     openink
                                                        evtlog ink    flush         1 0x02
                                                        ids_pump      150 40
                                                        evtlog ink    flush         0 0x02
                                                        ids_valve     idle
                                                        ph_spit       5
                                                        evtlog maint  standby_flush 0
                                                    }
                                                    set done      1
                                                }
                                            }
                                            if [_standby_maint? cycle standby_pinch] {
                                                if {!$done} {
                                                    DBG_MSG 1 ""maint"" ""<standby_pinch>""
                                                    maint_lss1_lock {
                                                        evtlog maint  standby_pinch 1
                                                        ids_open_close 5000 0
                                                        ph_spit        20
                                                        evtlog maint  standby_pinch 0
                                                    }
                                                    set done 1
                                                }
                                            }
                                        }
                                    }
                                " );

            // In media_gap mode it delegates to pp_feedsheet and refuses negative counts. In none
            // mode, or with an unknown setting, it raises an error. For label_gap and blackmark it
            // moves and polls every 1 ms. State 0 means inside a label and state 1 inside a gap.
            // Each 0 to 1 change counts one label and renews a deadline of one meter's travel
            // time. When the count is met, it stops and moves back to the recorded gap position if
            // the overshoot exceeds one unit. Example: count -2 becomes direction -1 with count 2.
            // Too few gaps raises an error.
            deftcl.addRoutine(@"
                         proc pp_advance_label { {count 1} {ips 6} } {
                            #HELP Move forward or backwards a number of labels/pages.
                            #HELP Negative count for backwards. In 'pp_tof media_gap' mode, forward only.
                              set mult 1
                              set state 0
                              case [vars_getset pp_tof] in {
                                  ""none""      { error ""No fixed page size in 'pp_tof none' mode"" }
                                  ""media_gap"" {
                                      if {$count<0} { error ""Can't feed cutsheet backwards."" }
                                      pp_feedsheet [expr {[pp_spd $ips ips]/1000}] 0 $count
                                      return
                                  }
                                  ""label_gap"" { 
                                      _pp_load_check
                                      pp_label_gap_configure [fmult $ips 1000] [pp_enc 1 mm]
                                  }
                                  ""blackmark"" { 
                                      _pp_load_check
                                      pp_blackmark_configure [fmult $ips 1000] [pp_enc 1 mm]
                                  }
                                  ""default""   { error ""unknown pp_tof setting '[vars_getset pp_tof]"" }
                              }
                              if {$count == 0} { return }
                              if {$mult<1} {set mult 1}

                              #maint_lock {
                                  #upvar mult mult state state count count ips ips

                                  set spd [pp_spd $ips ips]
                                  set maxmsec [_movemsec PrintZone [pp_enc 1 meter] $spd]
                                  set maxtime [expr {$maxmsec + [msectime]}]

                                  if {$count<0} { set dir -1; set count [expr {0-$count}] } { set dir 1 }
                                  set found 0

                                  ss_goto print

                                  # label gap needs room for the gap detection to kick in
                                  if {[vars_getset pp_tof]==""label_gap""} {
                                       pp_in_label_gap 0
                                  }
                                  if {[vars_getset pp_tof]==""blackmark""} {
                                       pp_in_label_gap 0
                                  }

                                  pp_move $spd $dir
                                  while { 1 } {
                                      if { [msectime]>$maxtime } { break }
                                      set see_gap [pp_in_label_gap]
                                      #puts ""State:$state gap:$see_gap  $found/$count""
                                      case ""$state"" in {
                                          ""0"" { # in label
                                              if {$see_gap} { 
                                                  set state 1
                                                  set maxtime [expr {$maxmsec + [msectime]}]
                                                  incr found $mult
                                                  DBG_MSG 2 ppath ""  -> gap ($found)""
                                                  DBG_MSG 2 ppath ""State:$state gap:$see_gap  $found/$count""
                                                  if {$found >= $count} { 
                                                      set foundpos [servo_pos PrintZone]
                                                      break  ;# out of while, not case
                                                  } 
                                              } }
                                          ""1"" { # in gap
                                              if {!$see_gap} {
                                                  DBG_MSG 2 ppath ""  -> label""
                                                  set state 0
                                              }
                                          }
                                      }
                                      sleep 1
                                  }
                                  DBG_MSG 2 ppath ""While loop ended""
                                  servo_decel_stop PrintZone
                                  DBG_MSG 2 ppath ""Decel Stop""
                                  servo_wait       PrintZone
                                  DBG_MSG 2 ppath ""Servo Wait""
                                  pp_label_gap_configure 0 0
                                  if {$found >= $count} { 
                                      DBG_MSG 2 ppath ""pp_Move to the foundpos""
                                      set targetpos [expr {$foundpos-[servo_pos PrintZone]}]
                                      DBG_MSG 2 ppath ""targetpos: $targetpos""
                                      if { $targetpos > 1 || $targetpos < -1 } {
                                        pp_move $spd $targetpos
                                        DBG_MSG 2 ppath ""pp_Move started: targetpos: $targetpos""
                                      servo_wait PrintZone
                                        DBG_MSG 2 ppath ""Servo Wait""
                                      } else {
                                        DBG_MSG 2 ppath ""skipping movement we are in position""
                                      }
                                      pp_in_label_gap 1; # we think we were
                                  }
                                  if {![maint_disable pp_media?]} { ss_goto cap }
                                  if {$found < $count} { error ""Only $found (of $count) pages seen."" }
                              #}
                            }
                        " );

            // Raises tof2tof_allowance_mm to 300 only when it is lower, so 300 or more is left
            // alone. It also turns maintenance back on when maint_enable reports 0.
            // InitializationFunctions sends it on each connection.
            deftcl.addRoutine(@"proc updateNVMSettings { } {
	                                if { [nvm_getset tof2tof_allowance_mm] < 300 } { 
		                                nvm_getset tof2tof_allowance_mm 300 
	                                }
	
	                                if { [nvm_getset disable_clamshell] == 1 } { 
		                                nvm_getset disable_clamshell =0
	                                }

                                    if { [ maint_enable ] == 0 } { 
		                                maint_enable 1
	                                }

                                }
	
                              " );

            // Writes fixed static IPv4 settings and a fixed MAC, then returns success.
            // CheckAndRestoreNetworkViaUSB invokes it over USB, so that path works only once this
            // procedure has been committed to the engine.
            deftcl.addRoutine(@"proc restoreNetworkSettings { } {
	                                net_myIPv4 enable 1
	                                net_myIPv4 config static
	                                net_myIPv4 IP 203.0.113.2
	                                net_myIPv4 submask 255.255.255.0
	                                net_myIPv4 gateway 203.0.113.1
	                                net_MAC_addr 010101010101
                                    return ""success""	
                                }
	
                              " );

            // Text form of engine_status, the same string PrintEngineController.GetEngineStatus
            // builds inline.
            deftcl.addRoutine(@"proc engine_state { } {
	                               status_str [ engine_status ]
                                }
	
                              " );

            // Returns restarting at once. An async task logs, sleeps 40000 ms and then calls reset
            // 1, so PrintEngineController.ResetDelayed gets its reply long before the reset.
            deftcl.addRoutine(@"proc delayedRestart {} {
		                            async_tcl {
                                        MyDbg ""Restarting in 40 seconds...""
			                            sleep 40000
			                            reset 1
		                            }
                                    return ""restarting""
	                            }
	
                              " );

            // Cuts, brings the sled to print through ss_goto_r2r so the move happens even in
            // blocking mode, pulls the media back 250 mm at 3 ips and caps. It reads no media
            // sensor, unlike pp_unfeed_paper. PaperPath.UnfeedUnchecked sends it.
            deftcl.addRoutine(@"proc uncheckedUnfeed {} {
		                            cutter_cut
		                            ss_goto_r2r print
		                            servo_move PrintZone [pp_spd 3 ips] [pp_enc -250 mm]
		                            ss_goto_r2r cap
		
	                            }
	
                              ");


            // page_start callback registered by InitializationFunctions. Its three arguments are
            // ignored and it only sets Safe_to_pause to 1, the condition _PauseDaemon waits for.
            // pp_end_job and InitializationFunctions set the variable back to 0.
            deftcl.addRoutine(@"proc set_safe_pause { ci pi ti } { 
	                                setvar Safe_to_pause 1
                                 }	
                              ");


            // Pauses, waits 2000 ms, cancels, waits 500 ms and unpauses. JobControl.Cancel sends
            // it as a query, so the C# call returns only once SendCommand hands back the reply.
            // JobControl.UnsafeCancel sends mech_cancel alone, without the pause around it.
            deftcl.addRoutine(@"proc SafeJobCancel { } {
                                    # pause to make sure the proper cutting position
                                    mech_pause 1
                                    sleep 2000
                                    mech_cancel
                                    sleep 500
                                    mech_pause 0
                               }
                            ");

                // Stores the flag ph_set_kws tests. Value 1 selects its zeroed branch and 0 its
                // active branch. InitializationFunctions sends 1 when the stored KWS_enabled
                // parameter contains 0, and Maintenance.SwitchKWS sends either value.
                deftcl.addRoutine(@"proc disableKWS { value } {
			                        setvar KWS_Disabled $value
		                        }");
           

                // When KWS_Disabled is missing or 0, each model gets its active values. Otherwise
                // each model gets 0 as the first _ph_intra argument and 0Hz. For roll2cut, the
                // inter count comes from the page length: above 12 inches it is 2*inch -
                // inch*inch/36, otherwise 2*inch - inch*inch/72, floored at 0. Example: 18 gives
                // 36 - 9 = 27, and 80 gives 160 - 177 = -17, which becomes 0. A model matching
                // none of the three cases changes nothing.
                deftcl.addRoutine(@"proc ph_set_kws { mode model page_length_inches } {

			                     if { [catch {getvar KWS_Disabled}] ==1 ||  [getvar KWS_Disabled] == 0 } {
			 
				                    case ""$model"" in {
				                      ""cutsheet""  {
									                    _ph_inter 10
									                    _ph_intra 1 7040 3957 C MY K2K1; # 1Hz
									                    _ph_bkws_freq 1Hz
							                      }
				                      ""roll2roll"" {
									                    _ph_inter 0
									                    _ph_intra 1 1249 106 K1 CY MK2; # 7 Hz
									                    _ph_bkws_freq 7Hz
							                      }
				                      ""roll2cut""  {
							                       set inch $page_length_inches
									                    if {$inch > ""12""} {
									                      set spits [expr {(2*$inch) - ($inch*$inch)/36}]
									                      if {$spits < 0} { set spits 0 }
									                      _ph_inter $spits
									                      _ph_intra 1 5245 252 K2C K1MY 0; # 2Hz (per Sam 5/11/2010)
							                       } else {
									                      set spits [expr {(2*$inch) - ($inch*$inch)/72}]
									                      if {$spits < 0} { set spits 0 }
									                      _ph_inter $spits
									                      _ph_intra 1 7040 3957 C MY K2K1; # 1Hz
									                    }
									                    _ph_bkws_freq 1Hz

							                      }
					                    }
				
			                     } else {
				                    case ""$model"" in {
				                      ""cutsheet""  {
									                    _ph_inter 0
									                    _ph_intra 0 7040 3957 C MY K2K1; # 1Hz
									                    _ph_bkws_freq 0Hz
							                      }
				                      ""roll2roll"" {
									                    _ph_inter 0
									                    _ph_intra 0 685 684 K1 CY MK2; # 7 Hz
									                    _ph_bkws_freq 0Hz
							                      }
				                      ""roll2cut""  {
									                    _ph_inter 0
									                    _ph_intra 0 5245 252 K2C K1MY 0; # 2Hz (per Sam 5/11/2010)
									                    _ph_bkws_freq 0Hz
							                      }
					                    }
			                     }
		                    }");

			


            // Debug helper called by many procedures here. With one argument it logs it as is,
            // with two as first: second, and with more it appends the rest in parentheses. Every
            // call also sets sdk_debug 2.
            deftcl.addRoutine(@" proc MyDbg {first {second """"} args} {
                                    sdk_debug 2
                                    if {$second == """"} {
                                        DBG_MSG 2 sdk ""$first""
                                        return
                                    } else {
                                        if {$args == """"} {
                                            DBG_MSG 2 sdk ""$first: $second""
                                            return
                                        } else {
                                            DBG_MSG 2 sdk ""$first: $second ( $args )""
                                            return
                                        }
                                    }
                                }
                        ");

                // The roll-to-roll procedures, a heartbeat GPIO command and the timeout daemon
                // procedures join the same set, so they fall under the same up-to-date check and
                // commit.
                addR2R_DefTcl(deftcl);
                deftcl.addRoutine("gpio_pin_set_evtlog HEARTBEAT 1");
                AddTimeoutFunctions(deftcl);

                // When isDeftclUpToDate returns false, a message panel is shown first;
                // commitChanges runs in both cases.
                if (!deftcl.isDeftclUpToDate())
                {
                    MessagePanel.Instance.showPanel(Properties.LocalStrings.deftcl);
                }

                deftcl.commitChanges();
                EngineLogger.Info("Deftcl check finished, " + deftcl.getCurrentSignature());
                deftcl.Dispose();
        }

        /// <summary>
        /// Adds the roll-to-roll procedures, which all hinge on R2R_Blocking_Maintenance.
        /// SetMaintenanceBeforeR2R sets it to 1 and switches off the built-in maintenance triggers,
        /// and ResetMaintenanceAfterR2R reverses both. The first routine, maint_event_job_start,
        /// clears the abort flag and stops the job_done expiry timers. In blocking mode it also
        /// runs ss_goto_r2r print and _r2rFirstLabelFix. In every mode it then calls ss_goto print
        /// and sets the READY state.
        /// </summary>
        private void addR2R_DefTcl(DeftclHandler deftcl)
        {
            //R2R functions for the TYL  maint and PP master

            deftcl.addRoutine(@" proc maint_event_job_start {  } { 
                                             #HELP Invoked on job_start event. Edited by DevTeam.
                                             #APILEVEL 1
                                            #set delay_msec  [vars_getset pp_r2r_load_msec]
                                            #set distance_mm  [vars_getset pp_r2r_load_mm]
                                                 maint_abort 0
                                               

                                                 DBG_MSG 1 ""maint""  ""<start of job>""
                                                 expire_stop job_done_standby
                                                 expire_stop job_done_pinch
                                                 expire_stop job_done_longterm
#                                                

                                            if { [getvar R2R_Blocking_Maintenance] == 1 } {
                                                   ss_goto_r2r print	                                                 
                                                 _r2rFirstLabelFix 
                                                }
                                            ss_goto print  
                                                 maint_state ""READY""
                                             } 
                                            " );

            // Runs at job start in blocking mode and stops the timeout countdown first. When the
            // print-zone exit sensor reads 0 and pp_tof is not none, it adds 3550 to
            // tof_adjustment and backs the media 40 mm. It then starts an async task that
            // subtracts the same 3550: after 3500 ms when CurrentJobsPrintSpeed is 12, otherwise
            // after 4000 ms. The add and the subtract have to stay paired; otherwise the stored
            // tof_adjustment changes by 3550 on each job.
            deftcl.addRoutine(@"proc _r2rFirstLabelFix { } {
                                stopTimeoutDaemon
                                
                                    if { [gpio_pin_get PZONE_EXIT_SNSR] == 0  && [vars_getset pp_tof] != ""none"" } { 
                                        nvm_getset tof_adjustment [ expr { [nvm_getset tof_adjustment] + 3550 } ]
                                        #sleep 200
                                        setvar JobStartTofAdjusted 1
                                        servo_move PrintZone [pp_spd 4 ips] -[pp_enc 40 mm] ;
                                        servo_wait PrintZone -1

                                        async_tcl {
                                             if { [getvar CurrentJobsPrintSpeed] ==12 } {  
                                               sleep 3500
                                              } else {
                                                sleep 4000
                                               }
                                             nvm_getset tof_adjustment [ expr { [nvm_getset tof_adjustment] - 3550 } ] }
                                        }
                                

                            }");

            // Clears Safe_to_pause in every case, and returns cut when not in blocking mode. In
            // blocking mode with a label or blackmark mode, it steps one label back and computes
            // dist = (new - old) / 250, which pp_enc then takes as millimetres. A dist above -60
            // counts as a short label and moves a further -90 - dist mm, so -40 gives -50.
            // Otherwise it backs off 1500 minch. Other modes back off 50 mm. It then logs an
            // event, restarts the timeout countdown and returns do nothing.
            deftcl.addRoutine(@"proc pp_end_job {} {
                                    setvar Safe_to_pause 0
                                    if { [getvar R2R_Blocking_Maintenance] == 1 } {	
                                        if { [vars_getset pp_tof] != ""none"" && [vars_getset pp_tof] != ""media_gap"" } {
            
                                            set pos [servo_pos PrintZone]        
                                            pp_advance_label -1
                                            servo_wait PrintZone
                                            set dist [expr { [expr { [servo_pos PrintZone] - $pos }] / 250 } ]
            
                                            if { $dist > -60} {
                                                MyDbg ""pp_end_job: short label""
                                                set target [expr {-90 - $dist}]
                                                pp_move [pp_spd 3 ips] [pp_enc $target  mm]
               
                                            } else {
                                                MyDbg ""pp_end_job: normal label""
                                                pp_move [pp_spd 3 ips] [pp_enc -1500 minch]
                
                                            }

                                            servo_wait PrintZone
                                        } else {
                                            pp_move [pp_spd 3 ips] [pp_enc -50  mm]
                                            servo_wait PrintZone
                                        }       

                                            evtlog 0x71 0x0001 1 2 3
                                            startTimeoutDaemon		  
                                            return ""do nothing""
        
                                    } else {
                                        return ""cut""
                                    }
                            }");

            // Moves only when ss_pos x differs from the target. Because ss_goto does not move
            // while R2R_Blocking_Maintenance is 1, the flag is cleared around the call and set
            // back to 1 afterwards. If ss_goto raises an error, the flag is left at 0.
            deftcl.addRoutine(@"proc ss_goto_r2r { { desiredpos """" } } {
	                                    if { [ss_pos x] != $desiredpos } {
		                                    if { [getvar R2R_Blocking_Maintenance] == 1 } {
			                                    setvar R2R_Blocking_Maintenance 0
			                                    ss_goto $desiredpos
			                                    setvar R2R_Blocking_Maintenance 1
			
		                                    } else {
			                                    ss_goto $desiredpos
		                                    }
	                                    }
                                    }
                                 ");

            // Creates R2R_Blocking_Maintenance as 0 only when getvar fails, so an existing value
            // survives. InitializationFunctions sends this first because pp_end_job and
            // maint_event_job_start read the variable without a catch.
            deftcl.addRoutine(@"proc setR2RMaintVar {} {

	                                if [catch {getvar R2R_Blocking_Maintenance}] {
		                                setvar R2R_Blocking_Maintenance 0
	                                } 
                                }

                            ");

            // Re-enables the same maintenance triggers that SetMaintenanceBeforeR2R disables,
            // along with the start-of-job form seek. It then clears the blocking flag and stops
            // the timeout countdown. Each maint_disable has its own catch, so one failure does not
            // skip the rest.
            deftcl.addRoutine(@"proc ResetMaintenanceAfterR2R { } {
                                        catch { maint_disable pp_media? 0 } err
                                        catch { maint_disable capcheck 0 } err
                                        catch { maint_disable maint_to_standby 0 } err

                                        catch { maint_disable job_start 0 } err
                                        catch { maint_disable job_done 0 } err
                                            vars_getset disable_soj_form_seek 0

                                        setvar R2R_Blocking_Maintenance 0
                                        stopTimeoutDaemon
                                }");

            // Mirror of ResetMaintenanceAfterR2R. It disables the triggers, moves the sled to
            // print unless called with 0, and starts the timeout countdown. It sets the blocking
            // flag last, which matters because ss_goto stops moving the sled once that flag is 1.
            deftcl.addRoutine(@"proc SetMaintenanceBeforeR2R { {move_ss 1} } {
                                            catch { maint_disable pp_media? 1 } err
                                            catch { maint_disable capcheck 1 } err
                                            catch { maint_disable maint_to_standby 1 } err

                                            catch { maint_disable job_start 1 } err
                                            
                                            catch { maint_disable job_done 1 } err

                                            vars_getset disable_soj_form_seek 1

                                            if { $move_ss == 1 } {
                                                    catch { ss_goto print } err
                                            }
                                            catch {startTimeoutDaemon } err
                                            setvar R2R_Blocking_Maintenance 1
                                    }");
            // Sent by Cutter.R2RCut. It moves the sled to print, waits 1 s, advances one label
            // ignoring any error, and moves 175 mm forward. It cuts only when pp_media_present
            // reports 1; otherwise it moves a further 180 mm without cutting. It ends by stopping
            // the timeout countdown.
            deftcl.addRoutine(@"proc CustomCut { } { 
        
                    ss_goto print      
                    sleep 1000  
                    catch { pp_advance_label } err
                    servo_move PrintZone [pp_spd 3 ips] [pp_enc 175 mm]
        
                    servo_wait PrintZone
        
                    sleep 100
                    if { [pp_media_present] == 1 } {
                            catch { cutter_cut } err
              
                    } else {
                            MyDbg ""CustomCut: No paper under the entry sensor""
                            servo_move PrintZone [pp_spd 3 ips] [pp_enc 180 mm]
                    }  
                    stopTimeoutDaemon 
            }");
        }

        /// <summary>
        /// Adds the timeout daemon. _TimeoutDaemon keeps one async loop alive while
        /// TimeoutDaemonRunning is 1. Each countdown inside it is governed by EnableTimeoutDaemon,
        /// which startTimeoutDaemon and stopTimeoutDaemon toggle. startTimeoutDaemonProcess, sent
        /// by InitializationFunctions on each connection, keeps a second loop from starting.
        /// </summary>
        private void AddTimeoutFunctions(DeftclHandler deftcl)
        {
            // Ends the daemon loop at its next outer check by clearing TimeoutDaemonRunning. It
            // also clears EnableTimeoutDaemon, so a countdown in progress breaks without logging
            // its event.
            deftcl.addRoutine(@"proc _killTimeoutDeamon { } {
	                                setvar TimeoutDaemonRunning 0
	                                setvar EnableTimeoutDaemon 0
	                                MyDbg ""TimeoutDaemon"" ""Process killed""
                                }
                                ");

            // Clearing EnableTimeoutDaemon breaks a running countdown within one 100 ms poll and
            // stops the next outer pass from starting one. The loop itself keeps running.
            deftcl.addRoutine(@"proc stopTimeoutDaemon { } {
                                    MyDbg ""TimeoutDaemon"" ""Disabling Timeout!""
                                    setvar EnableTimeoutDaemon 0
                                }
                              ");
            // Restarts rather than merely enables. The 0 breaks a countdown already under way, and
            // the 200 ms sleep outlasts the countdown's 100 ms poll so the break is seen. The 1
            // then lets the next outer pass, up to 1500 ms later, begin a full new countdown.
            deftcl.addRoutine(@"proc startTimeoutDaemon { } {
                                    MyDbg ""TimeoutDaemon"" ""Timeout Started...""
                                    setvar EnableTimeoutDaemon 0
                                    sleep 200
                                    setvar EnableTimeoutDaemon 1
                                }
                              ");

            // Returns the current EnableTimeoutDaemon value, 1 while a countdown is requested and
            // 0 otherwise.
            deftcl.addRoutine(@"proc TimeoutDaemonStatus { } {
	                                return [getvar EnableTimeoutDaemon]
                                }
                              ");

            // Outer pass every 1500 ms while TimeoutDaemonRunning is 1. Each pass reads
            // StandbyTimeout in seconds, using 90 when it is unset. When enabled, it counts down
            // in 100 ms polls with loop_iterations = timeout_sec * 1000 / 100, so 90 gives 900
            // polls, about 90 s. Only a countdown that runs to the end clears the enable flag and
            // logs the event. A break leaves i below loop_iterations and logs nothing.
            deftcl.addRoutine(@"proc _TimeoutDaemon { } {
                                    MyDbg ""TimeoutDaemon"" ""Process started..""
                                    setvar TimeoutDaemonRunning 1
                                    setvar EnableTimeoutDaemon 0

	                                async_tcl {
		                                sdk_debug 2
		                                while { [getvar TimeoutDaemonRunning]==1 } {
			                                if [ catch {getvar StandbyTimeout} ] {
				                                set timeout_sec  90
			                                } else {
				                                set timeout_sec [getvar StandbyTimeout]
			                                }			
						
			
               
			                                set loop_delay_msec 100
			                                set loop_iterations [expr {($timeout_sec * 1000) / $loop_delay_msec}]
			                               

			                                if { [getvar EnableTimeoutDaemon]==1 } {			
				
				                                    for {set i 0} {$i < $loop_iterations} {incr i} {
					                                if {[getvar EnableTimeoutDaemon] == 0} {  break }
					                                sleep $loop_delay_msec
				                                }
				
				                                if { $i>=$loop_iterations } {  #cycle finished not broken
					
					                                setvar EnableTimeoutDaemon 0 ; #to prevent the next cyle
					                                evtlog 0x71 0x0002 1 2 3  ; #Liberty will handle the cut and the disabling of the R2R mode
                                                    
				                                }
			                                }
			
			                                sleep 1500		
		
		                                }
	                                }
                                }
                              ");

            // Creates TimeoutDaemonRunning as 0 when it is missing, and calls _TimeoutDaemon only
            // when the variable is not already 1. Repeated connections therefore start one loop at
            // most, until _killTimeoutDeamon sets it back to 0.
            deftcl.addRoutine(@"proc startTimeoutDaemonProcess { } {

	                                if [catch {getvar TimeoutDaemonRunning}] {
		                                setvar TimeoutDaemonRunning 0
	                                } 
	                                if { [getvar TimeoutDaemonRunning] == 1 } {
		                                MyDbg ""TimeoutDaemon"" ""TimeoutDaemon process already running""
		                                return
	                                } else {
		                                _TimeoutDaemon 
	                                }

                                }
	
                              ");
        }

        /// <summary>
        /// Installs the pause daemon over the command connection through addCustomFwFunction rather
        /// than the DeftclHandler set. _killPauseDeamon is defined and sent before the other
        /// definitions, so a loop already running sees PauseDaemonRunning 0 and exits.
        /// InitializationFunctions later sends startDaemonProcess to launch the loop.
        /// </summary>
        private void AddPauseFunctions()
        {
             
            addCustomFwFunction(@"proc _killPauseDeamon {} {
	                                setvar PauseDaemonRunning 0
	                                setvar EnablePauseDaemon 0
	                                MyDbg ""PauseDaemon"" ""Process killed""
}
                                ");

            // Sent at priority 5 right after its definition, before the daemon procedures are
            // replaced.
            sendCommand("_killPauseDeamon", 5);

            // These three only write or read EnablePauseDaemon; pause_replace calls them, and
            // _PauseDaemon acts on the flag.
            addCustomFwFunction(@"
                                    proc startPauseDaemon {} {
                                         MyDbg ""PauseDaemon"" ""Pausing""
                                        setvar EnablePauseDaemon 1
                                        }

                                        proc stopPauseDaemon {} {
                                         MyDbg ""PauseDaemon"" ""Disabling""
                                        setvar EnablePauseDaemon 0
                                        }

                                        proc pauseDaemonStatus {} {
	                                        return [getvar EnablePauseDaemon]
                                        }
                                    ");

            // Polls every 100 ms. When a pause is requested and Safe_to_pause is 1, it waits 600
            // ms, pauses the mechanism, restarts the timeout countdown and logs an event. It then
            // clears the request, so it pauses only once, and sleeps 2000 ms. A request made while
            // Safe_to_pause is 0 waits until set_safe_pause runs at the next page start.
            addCustomFwFunction(@"proc _PauseDaemon { } {
                                    MyDbg ""PauseDaemon"" ""Process started..""
                                    setvar PauseDaemonRunning 1
                                    setvar EnablePauseDaemon 0
	                                    async_tcl {
		
		                                    while { [ getvar PauseDaemonRunning] == 1 } {	
			                                    if { [getvar EnablePauseDaemon] == 1 } { 

                                                

                                                if { [ getvar Safe_to_pause ] == 1 } {
                                                        sleep 600 
					                                    mech_pause 1; 
                                                        startTimeoutDaemon
                                                        evtlog 0x71 0x0003 1 2 3
					                                    setvar EnablePauseDaemon 0
                                                        sleep 2000
				                                    }
			                                    }
			                                    sleep 100
		                                    }

	                                    }
                                    }
                                ");
            // Same guard as startTimeoutDaemonProcess, applied to PauseDaemonRunning and
            // _PauseDaemon.
            addCustomFwFunction(@"proc startDaemonProcess {} {

	                                if [catch {getvar PauseDaemonRunning}] {
		                                setvar PauseDaemonRunning 0
	                                } 
	                                if { [getvar PauseDaemonRunning] == 1 } {
		                                MyDbg ""PauseDaemon"" ""Pause Daemon already running""
		                                return
	                                } else {
		                                _PauseDaemon 
	                                }

                                }

                            ");

            // pause_replace 1 only requests a pause, and _PauseDaemon carries it out at the next
            // page start. pause_replace 0 withdraws the request. If the mechanism is PAUSED,
            // PRINTING or PREP, it also unpauses, stops the timeout countdown and logs one event.
            // Otherwise it logs a different event, and only when no pages are queued. Both
            // branches end with a 500 ms sleep. JobControl.Resume sends pause_replace 0, and
            // InitializationFunctions calls Resume on every connection.
            addCustomFwFunction(@"proc pause_replace { { reset ""0"" } } {

	                                if $reset {

		                                startPauseDaemon
                        
	                                } else {
                                        

                                        
		                                stopPauseDaemon
                                        if { [mech_state] == ""PAUSED"" || [mech_state] ==""PRINTING"" || [mech_state] ==""PREP"" } { 
		                                    mech_pause 0
                                            stopTimeoutDaemon                                             
                                            evtlog 0x71 0x0004 1 2 3 

                                        } else {
                                            if { [mech_pages_queued] == 0 } { 
                                               evtlog 0x71 0x0005 1 2 3 
                                             }
                                        }
		                                sleep 500
                                        
	                                }
                                }

                            ");
        }
        /// <summary>
        /// Adds media-handling procedures sent by PaperPath.
        /// </summary>
        private void AddMiscFunctions()
        {

            // Runs inside async_tcl, so the caller gets no result. With media at the entry, it
            // goes to print only when the exit sensor reads 1. It then pulls back 20 cm, repeats
            // 20 cm pulls at 3 ips while media is still present, adds one more 20 cm and caps.
            // With no media at the entry but 1 on the exit sensor, it moves 20 cm forward instead.
            addCustomFwFunction(@"proc pp_unfeed_paper {} { 
                                    async_tcl {
		                                if { [pp_media_present] == 1 } {
			                                if { [gpio_pin_get PZONE_EXIT_SNSR] == 1} {
				                                
				                                ss_goto print 
			                                }
			                                servo_move PrintZone [pp_spd 4 ips] [pp_enc -20 cm] ;
                                            servo_wait PrintZone -1 ; 
		
			                                while { [pp_media_present] == 1 } {
			                                    servo_move PrintZone [pp_spd 3 ips] [pp_enc -20 cm] ;
                                                servo_wait PrintZone -1 ;
			                                }

			                                servo_move PrintZone [pp_spd 3 ips] [pp_enc -20 cm] ;
                                            servo_wait PrintZone -1 ; 

			                                ss_goto cap
		                                } else {
			                                if { [gpio_pin_get PZONE_EXIT_SNSR] == 1} {
				                                servo_move PrintZone 10000 [pp_enc 20 cm]
				                                servo_wait PrintZone -1
			                                }
		                                }
	                                }

                                   } ");

            // Async: disables maintenance, goes to print and runs seven cycles of 50 cm forward
            // and 50 cm back at 12 ips, so the media ends where it began. It then re-enables
            // maintenance and caps. PaperPath.AlignPaper sends it.
            addCustomFwFunction(@"proc pp_load_paper_squaring {} { async_tcl {maint_enable 0 ; ss_goto print ; for {set i 0} {$i < 7} {incr i} {servo_move PrintZone [pp_spd 12 ips] [pp_enc 50 cm] ;servo_wait PrintZone -1 ; servo_move PrintZone [pp_spd 12 ips] -[pp_enc 50 cm] ;servo_wait PrintZone -1  };maint_enable 1 ; ss_goto cap } } ");

            // Raises an error when no media is at the entry. Otherwise it pulls back in 15 mm
            // steps at speed 40 * 1000 until the entry clears, at most 150 steps or 2250 mm. It
            // then moves 40 mm forward to bring the edge back under the sensor. Success is logged
            // only when media is present again and the step limit was not reached.
            // PaperPath.RetractToEntry sends it as a query.
            addCustomFwFunction(@"proc pp_retract_to_entry_custom {  } {    
                                   
                                   
                                           if ![pp_media_present] {
                                             error ""Media is not at the entry sensor - I cannot pull it back into mech""
                                           }
                                           servo_stop PrintZone
		                                    set counter 0
                                            set enc_per_msec 40
		                                    ss_goto print
		                                    while { [pp_media_present] == 1 } {
	                                           pp_move [expr {$enc_per_msec*1000}] -[pp_enc 15 mm]
	                                           servo_wait PrintZone -1  
			                                    incr counter
			                                    if { $counter >= 150 } {
				                                    break;
			                                    }
		                                    }
			                                    pp_move [expr {$enc_per_msec*1000}] [pp_enc 40 mm]
	                                           servo_wait PrintZone -1  
	  
                                           if [ expr {[pp_media_present] && ($counter < 150) } ] {
                                              MyDbg ""Retract_To_Entry"" ""Success"" 
                                           }
      
		                                    ss_goto cap
                                    
                                }

                            ");
        }
        /// <summary>
        /// Adds maintenance procedures for the Maintenance class. Most wrap their work in async_tcl
        /// between evtlog 0x71 6 and 7, so the C# sendCommand returns before the work is done.
        /// Between steps they call wait4Online, which polls engine_status every 100 ms with no time
        /// limit until it reaches one fixed value.
        /// </summary>
        private void AddMaintenanceFunctions()
        {

            // Basic wipe, then user recovery level 1 and then level 2, with a wait for the engine
            // to come online before each step.
            addCustomFwFunction(@"proc fixDrooling { } {
                                    async_tcl {
		                                evtlog 0x71 6
                                        wait4Online
	                                    wipe_basic
	                                    wait4Online
	                                    maint_user_recovery 1
	                                    wait4Online
	                                    maint_user_recovery 2
                                        evtlog 0x71 7			
	                                }
                                }
	
                              ");

            // Basic wipe, three dy_rec runs in a row, then maint_clear_color_mix 2, each group
            // after a wait for online.
            addCustomFwFunction(@"proc fixFading { } {
                                    async_tcl {
		                                    evtlog 0x71 6
                                            wait4Online
	                                        wipe_basic
	                                        wait4Online
	                                        dy_rec
	                                        dy_rec
	                                        dy_rec
	                                        wait4Online
	                                        maint_clear_color_mix 2
                                            evtlog 0x71 7			
	                                    }
                                    }
	
                              ");
            // Same pattern as fixDrooling without the wipe and with the levels reversed: 2 first,
            // then 1.
            addCustomFwFunction(@" proc fixArtifacts { } {
                                    async_tcl {
		                                evtlog 0x71 6
                                        wait4Online
	                                    maint_user_recovery 2
	                                    wait4Online
	                                    maint_user_recovery 1
                                        evtlog 0x71 7			
	                                }
                                }
	
                              ");

            // Under maint_lock it saves the current valve setting, opens the ink valve, caps and
            // pumps with ids_pump 200 50. It then puts the saved valve setting back.
            addCustomFwFunction(@"proc circulateInk { } {
                                    async_tcl {
		                                    evtlog 0x71 6
                                            wait4Online
                                            maint_lock {
                                                set valve [ids_valve]
	                                            ids_valve openink
	                                            ss_goto cap
	                                            ids_pump 200 50
                                                ids_valve $valve
                                            }
                                            evtlog 0x71 7			
	                                    }
                                    }
                                 ");

            // Unlike the others, it does not wait for online. Under maint_lock it opens the air
            // valve, pumps, releases the printhead and marks it as not primed.
            addCustomFwFunction(@"proc systemDeprime { } {
                                    async_tcl {
		                                    evtlog 0x71 6

                                            maint_lock {
	                                            ids_valve openair
	                                            ids_pump 60 30
	                                            ph_release 1
	                                            ph_primed? 0
                                            }
                                            evtlog 0x71 7			
	                                    }
                                    }
                                 ");

            // Returns ClearColorMix at once while the async part waits for online and runs
            // maint_clear_color_mix 2.
            addCustomFwFunction(@"proc clearColorMix { } {
	                                    async_tcl { 
		                                    evtlog 0x71 6
                                            wait4Online
		                                    maint_clear_color_mix 2
		                                    evtlog 0x71 7
	                                    }
	                                    return ""ClearColorMix""
                                    }
                                 ");

            // Returns UserRecovery 2 at once. The async part always runs recovery level 2,
            // whatever level the C# caller passed.
            addCustomFwFunction(@"proc userRecovery { } {
	                                    async_tcl { 
		                                    evtlog 0x71 6
                                            wait4Online
		                                    maint_user_recovery 2
		                                    evtlog 0x71 7
	                                    }
	                                    return ""UserRecovery 2""
                                    }
                                 ");


            // Disables maintenance, goes to print, feeds 4 feet at 5 ips and waits 10 s. It then
            // re-enables maintenance, cuts and pulls 150 mm back.
            addCustomFwFunction(@"proc cleanRollers { } {
                                    async_tcl {
		                                    evtlog 0x71 6
                                            maint_enable 0
                                            ss_goto print
                                            pp_move [pp_spd 5 ips] [pp_enc 4 foot] 
                                            sleep 10000
                                            evtlog 0x71 7
                                            maint_enable 1
                                            cutter_cut
                                            pp_move [expr {40*1000}] -[pp_enc 150 mm]
                                            evtlog 0x71 7			
	                                    }
                                    }
                                 ");
        }

        /// <summary>
        /// Public so it can be called from outside the class. Both replacement cutter procedures
        /// share one try block, so an exception on the first send skips the second. The exception
        /// is logged, not rethrown.
        /// </summary>
        public void AddApplicatorFunctions()
        {

            try
            {
                // Returns the cut count without cutting when the cutter is disabled. With an
                // unknown position it homes through cutter_home_replace and returns without
                // cutting. From left, it checks the left home sensor and cuts rightward; from
                // right, the mirror case applies. A sensor that does not confirm the position
                // marks it unknown and raises an error. cutter_cuts in NVM grows by one only when
                // no error was raised.
                addCustomFwFunction("proc cutter_cut_replace {} { \nif [maint_disable cutter] { return [nvm_getset cutter_cuts] }\nset pos [getvar _cutter_pos]\nif {$pos == \"unknown\"} {\n  # error \"Cutter must be homed before it can cut\"\n  cutter_home_replace\n  return [nvm_getset cutter_cuts]\n}\nif {$pos == \"left\"} {\n  if {![gpio_pin_get CUTTER_LHOME_SNSR]} {\n    setvar _cutter_pos unknown\n    error \"Cutter must be re-homed (left) before it can cut\"\n  }\n  _cutter_cutright\n}\nif {$pos == \"right\"} {\n  if {![gpio_pin_get CUTTER_RHOME_SNSR]} {\n    setvar _cutter_pos unknown\n    error \"Cutter must be re-homed (right) before it can cut\"\n  }\n  _cutter_cutleft\n}\nnvm_getset cutter_cuts [expr {[nvm_getset cutter_cuts]+1}]\n}");
                // Moves up to 2200 toward each side until the side sensor trips, left first. If
                // either sensor stays clear, it raises an error. It then makes one cut in each
                // direction; an error from those cuts is logged and raised again.
                addCustomFwFunction("proc cutter_home_replace {} {\n#HELP Home the cutter to a known position (right).\n#HELP The cutter will seek both walls and establish that full range of\n#HELP motion is possible.\n#APILEVEL 1\n  if [maint_disable cutter] { return }\n  _cutter_move -2200 CUTTER_LEFT_SNSR  2000\n  if ![gpio_pin_get CUTTER_LEFT_SNSR] {\n    evtlog cutter home 1\n    error \"Can not move cutter left\"\n  }\n  _cutter_move  2200 CUTTER_RIGHT_SNSR 2000\n  if ![gpio_pin_get CUTTER_RIGHT_SNSR] {\n    evtlog cutter home 1\n    error \"Can not move cutter right\"\n  }\n  set r [ catch {\n      _cutter_cutleft\n      _cutter_cutright } err]\n  if {$r==0} {\n      evtlog cutter home 1\n  } else {\n      evtlog cutter home 0\n      error \"$err\"\n  }\n}");
            }
            catch (Exception e)
            {
                EngineLogger.Error("Error while trying to add Applicator functions: " + e);
            }
        }
        
        /// <summary>
        /// Stores itself in instance before doing anything else. Code reached during construction
        /// on the same thread therefore finds a non-null Instance, since the lock in the getter is
        /// reentrant. It returns early, with communicationController still null, when engine
        /// connection is off in config or the application is shutting down. Otherwise it probes the
        /// engine, runs handleDefTcl, builds the CommunicationController with
        /// InitializationFunctions attached, sends _execute and handles recovery mode.
        /// </summary>
        private NSControllerOneThread()
        {
            try
            {
                NSControllerOneThread.instance = this;

                if (!ConfigFileHandler.connectToEngine || PrinterManager.LibertyIsShuttingDown)
                {
                    return;
                }

                // Runs before any TCP probe; it reads and, where needed, rewrites the engine's
                // network settings over USB.
                CheckAndRestoreNetworkViaUSB();

                int counter = 0;
                // Up to six probes of port 7359. Each failed probe can take 5 s plus the 10 s
                // sleep, so this loop lasts about 90 s at most. It ends early on success or
                // shutdown. After six failures construction still carries on, and the second
                // reachability check below decides whether to stop.
                for (; !checkIfConnectionIsAvailable(ConfigFileHandler.NS_IP_Address, 7359) && counter < 6 && !PrinterManager.LibertyIsShuttingDown; counter++)
                {
                    // The panel is shown only on the first failed probe, not on each retry.
                    if (counter == 0)
                    {
                        MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Unable_to_reach_the_Engine);
                    }
                    ApplicationLogger.Info("Unreachable Engine, reconnection attempt #" + (counter + 1));
                    Thread.Sleep(10000);
                }

                if (PrinterManager.LibertyIsShuttingDown)
                {
                    return;
                }

                // Procedures are registered over port 7361 before the command connection on port
                // 7359 is built.
                handleDefTcl();
               
                MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.connecting_to_engine);
               
                EngineLogger engineLogger = new EngineLogger();
                TCP_Client tcp_client = new TCP_Client(engineLogger, ConfigFileHandler.NS_IP_Address, 7359, 500);
                CyvoFenCommunicator communicator = new CyvoFenCommunicator(tcp_client, engineLogger);
                // InitializationFunctions sends through this.communicationController, so it
                // depends on the field assigned on the next line being set by the time the
                // communicator raises it.
                communicator.InitializationFunctions += InitializationFunctions;
                this.communicationController = new CommunicationController(communicator, engineLogger);

                // If the command port is down at this point, construction ends here.
                // communicationController is already assigned, but _execute and the recovery-mode
                // check are skipped.
                if (!checkIfConnectionIsAvailable(ConfigFileHandler.NS_IP_Address, 7359))
                {
                    ApplicationLogger.Error("PrintEngine cannot be reached via TCP!");
                    return;
                }


                // Same _execute body that handleDefTcl registers, sent directly over the command
                // connection.
                addMiscCommands(@"proc _execute { guid args  } { 
                                            set retval ""Error>>>""
                                            catch { set retval ""[eval $args]>>>"" }
                                            set retval ""<<<$retval@$guid@""
                                            return ""$retval\n""
                                        } ");

                // Queried with priority 1 and a 2000 ms timeout instead of the 10000 ms default. A
                // trimmed reply of 1 resets the engine, sleeps 20 s on this thread and restarts
                // the CommunicationController.
                if (readParameterValue("vars_getset recovery_mode", 1, 2000).Trim() == "1")
                {
                    log.Info("Recovery mode detected, restarting engine!");
                    sendCommand("reset 1", 1);
                    System.Threading.Thread.Sleep(20000);
                    this.communicationController.Restart();
                }
            }
            catch (ThreadInterruptedException) { }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error int NsControllerOT-s constructor, ex: " + e);
                // Any other error is logged and shown in a dialog that closes after 10000 ms.
                // instance was set at the top, so Instance still returns this object.
                MetroMessageBox.ShowSync(Window1.instance, "NSControllerOneThread() failed\n" + e.ToString(), Liberty.Properties.LocalStrings.ERROR, MessageBoxButton.OK, 10000);
            }
        }

        /// <summary>
        /// Starts an async connect and waits up to 5 s on its wait handle. Returns true only when
        /// the connect finishes in time and EndConnect succeeds. A timeout gives false; a
        /// SocketException gives false without logging; any other exception is logged and gives
        /// false.
        /// </summary>
        private bool checkIfConnectionIsAvailable(string address, int port)
        {
            try
            {
                System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
                IAsyncResult result = client.BeginConnect(address, port, null, null);

                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!success)
                {
                    return false;
                }

                client.EndConnect(result);
                client.Close();
                return true;
            }catch (System.Net.Sockets.SocketException) {
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in checkIfConnectionIsAvailable ex: " + e);
            }
            return false;
        }

        /// <summary>
        /// Uses usbcmd to read the engine's IPv4 mode, address and MAC. When any reply lacks the
        /// expected substring, it runs the restoreNetworkSettings procedure that handleDefTcl
        /// commits. Without a USB connection it only logs. Every exception is logged and swallowed,
        /// so the constructor goes on.
        /// </summary>
        private static void CheckAndRestoreNetworkViaUSB()
        {
            try
            {
                if (ExecuteCommand.CheckUsb())
                {
                    string staticMode = ExecuteCommand.Execute("usbcmd -c net_myIPv4 config", "", true);
                    string ipAddress = ExecuteCommand.Execute("usbcmd -c net_myIPv4 IP", "", true);
                    string macAddress = ExecuteCommand.Execute("usbcmd -c net_MAC_addr", "", true);

                    if (!staticMode.Contains("static") || !ipAddress.Contains("203.0.113.2") || !macAddress.Contains("010101010101"))
                    {
                        string retVal = ExecuteCommand.Execute("usbcmd -c restoreNetworkSettings", "", true);
                        ApplicationLogger.Info("Restoring Network settings of the Engine, result: " + retVal);
                    }
                }
                else
                {
                    ApplicationLogger.Info("USB connection the Engine unavailable!");
                }
            }catch (Exception e)
            {
                ApplicationLogger.Error("Error when trying to restore the network via USB: " + e);
            }
        }

        /// <summary>
        /// Run through the communicator's InitializationFunctions event, and the order is
        /// deliberate. R2R_Blocking_Maintenance is created first, then the pause, misc and
        /// maintenance procedures are defined. Safe_to_pause is cleared and the page_start callback
        /// registered before either daemon starts. After that come NVM fixes, KWS, tilt and
        /// maintenance settings, mech_cancel, mech_clear_error and Resume, which withdraws any
        /// pending pause. The stored sensor reference signals are pushed last.
        /// </summary>
        private void InitializationFunctions()
        {
            sendCommand("setR2RMaintVar", 5);
            AddPauseFunctions();
            AddMiscFunctions();
            AddMaintenanceFunctions();
            addMiscCommands("setvar Safe_to_pause 0");
            // Makes set_safe_pause run at each mechanism page_start, which raises Safe_to_pause
            // for _PauseDaemon.
            addMiscCommands("cb_register  mech  page_start 1000 SDK set_safe_pause \"startpage\" ");
            addMiscCommands("startDaemonProcess");
            addMiscCommands("startTimeoutDaemonProcess");
            addMiscCommands("updateNVMSettings");
            ApplicatorController.addApplicatorFunctions(this);

            // disableKWS 1 is sent only when the stored parameter contains 0; otherwise
            // KWS_Disabled keeps whatever value the engine already holds.
            if (SQLiteLogHandler.GetParameter("KWS_enabled").Contains("0"))
            {
                sendCommand("disableKWS 1", 5);
            }

            sendCommand("vars_getset disable_tilt 1", 5);

            sendCommand("maint_disable job_mid 1", 5);
            sendCommand("nvm_getset shutdown shutdown", 5);

            sendCommand("mech_cancel", 5);
            sendCommand("mech_clear_error", 5);

            this.getJobControl().Resume();

            try
            {
                // Convert.ToInt32 throws on non-numeric text, and the catch then logs once. If the
                // label-gap value fails, the blackmark value is not sent either.
                this.getMaintenanceControl().labelgapRefsignal(Convert.ToInt32(SQLiteLogHandler.GetParameter("labalGapValue")));
                this.getMaintenanceControl().blackmarkRefsignal(Convert.ToInt32(SQLiteLogHandler.GetParameter("blackmarkValue")));
            }
            catch (Exception)
            {
                ApplicationLogger.Error("Cannot find labelgap or blackmarkValue in DB");
            }
        }

        /// <summary>
        /// Sends the text as an NS_TCL_Routine at priority 3. Returns true only when the reply
        /// contains NS_TCL_Routine.returnMessage. Unlike sendCommand, it does not check
        /// ConfigFileHandler.connectToEngine.
        /// </summary>
        public bool addCustomFwFunction(string function)
        {
            return this.communicationController.SendCommand(new NS_TCL_Routine(function, priority: 3)).Contains(NS_TCL_Routine.returnMessage);     
        }

        /// <summary>
        /// A timeout above 1 is passed to the routine. Any other value, including the default -1,
        /// leaves the routine's own default. Example: pumpWater passes 120000 and pumpAir 240000.
        /// </summary>
        public string executeScript(string function, int timeout = -1)
        {
            NS_TCL_Routine cmd = null;
            if (timeout > 1)
            {
                cmd = new NS_TCL_Routine(function, priority: 3, timeout: timeout);
            }
            else
            {
                cmd = new NS_TCL_Routine(function,priority: 3);
            }
                   
            return this.communicationController.SendCommand(cmd);
        }

        /// <summary>
        /// Plain alias of addCustomFwFunction, used both for one-off commands and for procedure
        /// bodies.
        /// </summary>
        public bool addMiscCommands(string function)
        {
            return addCustomFwFunction(function);
        }


        /// <summary>
        /// Besides the getter, Consumables.GetTotalInkUnits reads this field directly, outside the
        /// lock.
        /// </summary>
        private static volatile NSControllerOneThread instance;
        private static object syncRoot = new object();
        /// <summary>
        /// The first access constructs the controller while holding syncRoot. Construction can
        /// block for more than a minute while probing the engine, and other threads asking for
        /// Instance wait on the lock until it finishes.
        /// </summary>
        public static NSControllerOneThread Instance
        {
            get
            {
                 lock (syncRoot)
                 {
                     if (instance == null)
                     {
                         instance = new NSControllerOneThread();
                     }
                 }
                return instance;
            }
        }

        /// <summary>
        /// Does nothing when construction returned before a CommunicationController was built.
        /// </summary>
        internal void CloseConnections()
        {
            if (communicationController != null)
            {
                communicationController.Stop();
            }
        }

        /// <summary>
        /// Sends a tcl message/command to the engine.
        /// </summary>
        public void sendCommand(string command, int priority = 5)
        {
            // With engine connection off in config, the command is dropped silently. SendCommand's
            // reply is discarded; use readParameterValue when the result matters.
            if (!ConfigFileHandler.connectToEngine)
            {
                return;
            }

            this.communicationController.SendCommand(new NS_Command(command, priority));
        }

        /// <summary>
        /// Sends a tcl message/command to the engine, and returns a string value for the requested parameter.
        /// </summary>
        public string readParameterValue(string command, int priority = 5, int commandTimeout = 10000)
        {
            // Returns an empty string when engine connection is off, which is why many callers map
            // empty to 0, false or NO. Otherwise it sends an NS_Query with the given priority and
            // timeout (10000 ms unless given) and returns the reply.
            if (!ConfigFileHandler.connectToEngine)
            {
                return "";
            }
            return this.communicationController.SendCommand(new NS_Query(command, priority, commandTimeout));
        }

        public PrintEngineController GetPrintEngineController()
        {
            if(this.printEngine == null)
            {
                this.printEngine = new PrintEngineController(this);
            }
            return this.printEngine;
        }

        public Consumables GetConsumables()
        {
            if (this.consumables == null)
            {
                this.consumables = new Consumables(this);
            }
            return this.consumables;
        }


        public Maintenance getMaintenanceControl()
        {
            if(this.maintenance == null)
            {
                this.maintenance = new Maintenance(this);
            }
            return this.maintenance;
        }

        public Cutter getCutter()
        {
            if(this.cutter == null)
            {
                this.cutter = new Cutter(this);
            }
            return this.cutter;
        }

        public PaperPath getPaperPath()
        {
            if(this.paperPath == null)
            {
                this.paperPath = new PaperPath(this);
            }
            return this.paperPath;
        }

        public JobControl getJobControl()
        {
            if(this.jobControl == null)
            {
                this.jobControl = new JobControl(this);
            }
            return this.jobControl;
        }

        public ConfigurationControl getConfigurationControl()
        {
            if(this.configurationControl == null)
            {
                this.configurationControl = new ConfigurationControl(this);
            }
            return this.configurationControl;
        }

        internal bool IsConnected()
        {
            return this.TCL_ClientSocket.Connected;
        }


        /// <summary>
        /// Thin wrappers for engine status, identity, reset and applicator GPIO lines, each a
        /// single Tcl call through the owning controller.
        /// </summary>
        internal class PrintEngineController
        {

            private NSControllerOneThread controller;

            public PrintEngineController(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            public string QueryLicense()
            {
                string retVal = controller.readParameterValue("qa_license", priority: 5);
                return retVal;
            }

            internal void ClearMechError()
            {
                controller.sendCommand("mech_clear_error", priority: 2);
            }

            /// <summary>
            /// shutdown is wrapped in async_tcl and sent as a query, so the call returns on the
            /// engine's reply to async_tcl, not after the shutdown itself.
            /// </summary>
            internal void Shutdown()
            {
                controller.readParameterValue("async_tcl {shutdown} 0", priority: 5);
            }

            internal void Reset()
            {
                controller.sendCommand("reset", priority: 5);
            }

            /// <summary>
            /// delayedRestart replies at once and resets the engine 40 s later.
            /// </summary>
            internal void ResetDelayed()
            {
                controller.readParameterValue("delayedRestart", priority: 5);
            }

            internal void CloseConnections()
            {
                this.controller.CloseConnections();
            }

            internal bool IsConnected()
            {
                if (controller == null)
                {
                    return false;
                }
                return controller.IsConnected();
            }

            internal string GetEngineStatus()
            {
                return controller.readParameterValue("status_str [engine_status]", priority: 5);
            }

            internal string GetMechState()
            {
                return controller.readParameterValue("mech_state", priority: 5);
            }

            internal string GetMechStateStr()
            {
                return controller.readParameterValue("status_str [mech_status]", priority: 5);
            }

            public string GetEngineSerialNumber()
            {
                return controller.readParameterValue("mech_sernum", priority: 5);
            }

            /// <summary>
            /// Parses ph_qa text into name/value pairs. The regex takes words, spaces and
            /// parentheses plus one more token as the name, then a colon and a value without
            /// spaces; spaces are then stripped from the name. Example: the text Serial # : 1234
            /// becomes key Serial# with value 1234, the key GetPrintheadSerialNumber reads. A
            /// repeated name makes Add throw, and the catch then returns an empty dictionary.
            /// </summary>
            public Dictionary<string, string> GetPHData()
            {
                string temp = controller.readParameterValue("ph_qa", priority: 5);
                try
                {
                    Dictionary<string, string> data = new Dictionary<string, string>();

                    Regex reg = new Regex(@"(?<name>[\s\w()]*\s\S*)\s+:\s*(?<value>[\S]*)");

                    var matches = reg.Matches(temp);
                    foreach(Match m in matches)
                    {
                        data.Add(m.Groups["name"].Value.Trim().Replace(" ",""), m.Groups["value"].Value);
                    }

                    return data;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error in parseInk, ex:" + e);
                    return new Dictionary<string, string>();
                }
            }

            /// <summary>
            /// The dictionary indexer throws KeyNotFoundException when there is no Serial# entry,
            /// including when GetPHData came back empty.
            /// </summary>
            public string GetPrintheadSerialNumber()
            {
                Dictionary<string, string> phData = GetPHData();
                return phData["Serial#"];
            }

            internal string GetRawEngineStatus()
            {
                return controller.readParameterValue("engine_status", priority: 5);
            }

            internal string IDS_QA()
            {
                return controller.readParameterValue("ids_qa", priority: 5);
            }

            /// <summary>
            /// Maps C, M, Y, K1 and K2 to the colour word that ids_qa uses, then cuts the text in
            /// three steps. First it takes the segment after the colour word, then the segment
            /// after OEM Barcode within it, then the first token split on spaces and colons.
            /// Example: ... Cyan ... OEM Barcode: AB12 ... gives AB12. An empty reply gives
            /// Unknown. Text without either marker makes the array indexing throw.
            /// </summary>
            [Obsolete]
            internal string getInkTankSerialNumber(string colorCode)
            {
                string color = string.Empty;
                if (colorCode.Equals("C"))
                {
                    color = "Cyan";
                }
                else if (colorCode.Equals("M"))
                {
                    color = "Magenta";
                }
                else if (colorCode.Equals("Y"))
                {
                    color = "Yellow";
                }
                else if (colorCode.Equals("K1"))
                {
                    color = "Black1";
                }
                else if (colorCode.Equals("K2"))
                {
                    color = "Black2";
                } 
                
                string ids_qa = controller.readParameterValue("ids_qa", priority: 5);
                if (String.IsNullOrEmpty(ids_qa))
                {
                    return "Unknown";
                }
                var temp = ids_qa.Split(new string[] { color }, StringSplitOptions.RemoveEmptyEntries);
                var temp1 = temp[1].Split(new string[] { "OEM Barcode" }, StringSplitOptions.RemoveEmptyEntries);
                var temp2 = temp1[1].Split(new char[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                ids_qa = temp2[0];
                return ids_qa;
            }

            /// <summary>
            /// Only when the applicator is enabled. A background thread drives GPIO_UI_OUTPUT1 to 0
            /// for 3000 ms and back to 1, so the caller is not held during the pulse.
            /// </summary>
            internal void ApplicatorLabelRemoved()
            {
                if (ApplicatorOptions.isApplicatorEnabled)
                {
                    new System.Threading.Thread(() =>
                    {
                        controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT1 0", priority: 5);
                        System.Threading.Thread.Sleep(3000);
                        controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT1 1", priority: 5);
                    }) { IsBackground = true }.Start();
                    log.Info("LabelRemoved Thread started...");
                }
            }

            /// <summary>
            /// Builds one async_tcl script from config. It opens ink, moves 40 mm, then moves label
            /// height minus 4 mm while spitting once per second, up to appl_spit_count times, and
            /// stops early if GPIO_UI_INPUT2 reads 1. It then moves cutter-to-dispenser + 121 +
            /// label height minus travel/251 mm and waits for GPIO_UI_INPUT1 up to the apply
            /// timeout. Finally it backs cutter-to-dispenser + 121 - 69 mm and retracts. Example:
            /// 30 and 50 with travel 11295 give 201 - 45 = 156 mm.
            /// </summary>
            [Obsolete]
            internal void ApplicatorSpit()
            {
                if (ApplicatorOptions.isApplicatorEnabled && ConfigFileHandler.appl_enable_spitting)
                {
                    controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT1 1", priority: 5);

                    controller.sendCommand("async_tcl { ids_valve openink; servo_move PrintZone [pp_spd 4 ips] [pp_enc 40 mm]; servo_wait PrintZone -1; set spit_break 0; set spitpos1 [servo_pos PrintZone]; " +
                    "servo_move PrintZone [pp_spd " + ConfigFileHandler.appl_spit_speed_and_unit + "] [pp_enc " + (ConfigFileHandler.appl_label_height_mm - 4) +
                    " mm] ; for {set i 0} {$i < " + ConfigFileHandler.appl_spit_count + "} {incr i} { ids_pump_start 10 600; " +
                    "ph_spit 1; if { [gpio_pin_get GPIO_UI_INPUT2] == 1} {servo_stop PrintZone; incr spit_break; break} else { sleep 1000 } }; " +
                    "servo_wait PrintZone -1; if { $spit_break == 0 } { catch { gpio_pin_wait GPIO_UI_INPUT2 1 30000 }; gpio_pin_set GPIO_UI_OUTPUT2 1 }; set spitpos2 [servo_pos PrintZone]; " +
                    "set dist [expr { " + (ConfigFileHandler.appl_cutter_to_dispenser_edge_distance_mm + 121 + ConfigFileHandler.appl_label_height_mm) + " - (($spitpos2 - $spitpos1) /  251)}]; servo_move PrintZone [pp_spd " +
                    ConfigFileHandler.appl_cutter_moving_speed
                    + "] [pp_enc $dist mm]; servo_wait PrintZone -1; catch { gpio_pin_wait GPIO_UI_INPUT1 1 " +
                    (ConfigFileHandler.appl_apply_timeout_sec * 1000) +
                    " }; servo_move PrintZone [pp_spd " + ConfigFileHandler.appl_cutter_moving_speed + "] -[pp_enc " + (ConfigFileHandler.appl_cutter_to_dispenser_edge_distance_mm + 121 - 69) + " mm]; servo_wait PrintZone -1; pp_retract_to_entry } 0 ", priority: 5);
                }
            }

            /// <summary>
            /// With the applicator enabled, it opens the ink valve, moves the sled to print and
            /// sets GPIO_UI_OUTPUT1 to 1, the level that ApplicatorLabelRemoved also restores.
            /// </summary>
            internal void ApplicatorStartJobPreparation()
            {
                if (ApplicatorOptions.isApplicatorEnabled)
                {
                    controller.sendCommand("ids_valve openink", priority: 5);
                    controller.sendCommand("ss_goto print", priority: 5);
                    controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT1 1", priority: 5);
                }
            }

            internal void DisposeSpitLabel()
            {
                ApplicatorInterrupSpitting();
            }

            /// <summary>
            /// Pulses GPIO_UI_OUTPUT2 to 0 for 2000 ms and then waits another 1000 ms. This blocks
            /// the calling thread for about 3 s, unlike the background pulse in
            /// ApplicatorLabelRemoved.
            /// </summary>
            internal void ApplicatorInterrupSpitting()
            {
                if (ApplicatorOptions.isApplicatorEnabled)
                {
                    controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT2 0", priority: 5);
                    System.Threading.Thread.Sleep(2000);
                    controller.sendCommand("gpio_pin_set GPIO_UI_OUTPUT2 1", priority: 5);
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Reads and writes paper-path settings. The constants are the strings written to pp_tof
        /// and pages_per_cut, which LabelMode, CutSheetMode and ContinuousLabelMode combine.
        /// </summary>
        internal class ConfigurationControl
        {
            public static string LABEL_GAP = "label_gap";
            public static string TICK_MARK = "tick_mark";
            public static string MEDIA_GAP = "media_gap";
            public static string CONTINUOUS = "none";
            public static string NO_CUT = "0";
            public static string END_OF_JOB_CUT = "-1";

            private NSControllerOneThread controller;

            public ConfigurationControl(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            /// <summary>
            /// Trimmed stored mode; empty when engine connection is off.
            /// </summary>
            public string getTOFMode()
            {
                string retVal =  controller.readParameterValue("nvm_getset pp_tof", priority: 5).Trim();
                log.Debug("TOF reading: " + retVal);
                return retVal;
            }

            public string getCutMode()
            {
                string retVal = controller.readParameterValue("nvm_getset pages_per_cut", priority: 5).Trim();
                log.Debug("Cut mode reading: " + retVal);
                return retVal;
            }

            /// <summary>
            /// Sent as a query, so the engine's reply to the write comes back; getEncoderScaling
            /// sends the same command without a value.
            /// </summary>
            public string setEncoderScaling(int scalingValue)
            {
                return controller.readParameterValue( "nvm_getset pp_scale " + scalingValue, priority: 5);
            }
            public string getEncoderScaling()
            {
                return controller.readParameterValue("nvm_getset pp_scale ", priority: 5);
            }
            
            /// <summary>
            /// Media gap with pages_per_cut 0. The two writes are spaced 300 ms apart, as in
            /// ContinuousLabelMode and LabelMode.
            /// </summary>
            internal void CutSheetMode()
            {
                controller.sendCommand("nvm_getset pp_tof " + MEDIA_GAP, priority: 5);
                System.Threading.Thread.Sleep(300);
                controller.sendCommand("nvm_getset pages_per_cut " + NO_CUT, priority: 5);
            }

            public string getRoll2RollEOJCutMode()
            {
                string retVal = controller.readParameterValue("vars_getset disable_eoj_cut", priority: 5);
                log.Debug("Roll2Roll EOJ Cut mode reading: " + retVal);
                return retVal;
            }

            /// <summary>
            /// An empty reply, including the case where engine connection is off, becomes 0, so an
            /// absent value reads as zero.
            /// </summary>
            public string getNvmBofAdjustment()
            {
                string retVal = controller.readParameterValue("nvm_getset bof_adjustment", priority: 5).Trim();
                log.Debug("nvm_getset bof_adjustment reading: " + retVal);
                if (String.IsNullOrEmpty(retVal))
                {
                    retVal = "0";
                }
                return retVal;
            }

            /// <summary>
            /// Same empty-to-0 rule. At a roll-to-roll job start, _r2rFirstLabelFix briefly raises
            /// this value by 3550, so a read during that window includes the shift.
            /// </summary>
            public string getNvmTofAdjustment()
            {
                string retVal = controller.readParameterValue("nvm_getset tof_adjustment", priority: 5).Trim();
                log.Debug("nvm_getset tof_adjustment reading: " + retVal);
                if (String.IsNullOrEmpty(retVal))
                {
                    retVal = "0";
                }
                return retVal;
            }

            public string getNvmCutterAdjustment()
            {
                string retVal = controller.readParameterValue("nvm_getset cutter_adjustment", priority: 5).Trim();
                log.Debug("nvm_getset cutter_adjustment reading: " + retVal);
                if (String.IsNullOrEmpty(retVal))
                {
                    retVal = "0";
                }
                return retVal;
            }

            /// <summary>
            /// With pp_tof none, pp_advance_label raises an error, because there is no fixed page
            /// size in that mode.
            /// </summary>
            internal void ContinuousLabelMode()
            {
                controller.sendCommand("nvm_getset pp_tof " + CONTINUOUS, priority: 5);
                System.Threading.Thread.Sleep(300);
                controller.sendCommand("nvm_getset pages_per_cut " + END_OF_JOB_CUT, priority: 5);
            }

            /// <summary>
            /// Any gapMode other than TICK_MARK is written as label_gap. A cutMode below -1 leaves
            /// pages_per_cut unchanged. 0 writes NO_CUT, and every other value, -1 included, is
            /// written as its decimal text, which for -1 equals END_OF_JOB_CUT. Example:
            /// LabelMode("x", 3) sends pp_tof label_gap, waits 300 ms, then sends pages_per_cut 3.
            /// </summary>
            internal void LabelMode(string gapMode, int cutMode)
            {
                string value = LABEL_GAP;

                if (gapMode.Equals(TICK_MARK))
                {
                    value = TICK_MARK;
                }
                controller.sendCommand("nvm_getset pp_tof " + value, priority: 5);
                System.Threading.Thread.Sleep(300);
                if (!(cutMode < -1))
                {
                    if (cutMode == -1)
                    {
                        value = END_OF_JOB_CUT;
                    }
                    if (cutMode == 0)
                    {
                        value = NO_CUT;
                    }
                    else
                    {
                        value = Convert.ToString(cutMode);
                    }
                    controller.sendCommand("nvm_getset pages_per_cut " + value, priority: 5);
                }
            }



            /// <summary>
            /// Treats the accel reply as two ';'-separated name=value parts and returns the value
            /// of the second part; GetFrontBackTilt returns the first. Example: a=1.5;b=-0.2 gives
            /// -0.2 here. A reply without ';' or '=', including the empty string returned when
            /// engine connection is off, throws IndexOutOfRangeException.
            /// </summary>
            internal string GetLeftRightTilt()
            {
                string result = controller.readParameterValue("accel", priority: 5);
                if (result == null)
                {
                    return "";
                }
                else
                {
                    string[] str1 = result.Split(';');
                    string[] str2 = str1[1].Split('=');
                    return str2[1];
                }
            }

            internal string GetFrontBackTilt()
            {
                string result = controller.readParameterValue("accel", priority: 5);
                if (result == null)
                {
                    return "";
                }
                else
                {
                    string[] str1 = result.Split(';');
                    string[] str2 = str1[0].Split('=');
                    return str2[1];
                }
            }

            internal void ResetTiltSensor()
            {
                controller.sendCommand("accel_zero", priority: 5);
            }

            /// <summary>
            /// Stores the current job's print speed on the engine, where _r2rFirstLabelFix reads it
            /// to choose the 3500 ms or 4000 ms delay.
            /// </summary>
            internal void sendPrintSpeedInfo()
            {
                controller.sendCommand("setvar CurrentJobsPrintSpeed " + CurrentJob.descriptor.PrintSpeed.ToString(), priority: 5);
            }

            internal void setCutMode(string cut)
            {
                controller.sendCommand("nvm_getset pages_per_cut " + cut, priority: 5);
            }

            internal void setTOFSensor(string tof)
            {
                controller.sendCommand("nvm_getset pp_tof " + tof, priority: 5);
            }

            internal void setNvmTofAdjustment(string value)
            {
                controller.sendCommand("nvm_getset tof_adjustment " + value, priority: 5);
            }

            internal void setNvmBofAdjustment(string value)
            {
                controller.sendCommand("nvm_getset bof_adjustment " + value, priority: 5);
            }

            internal void setNvmCutterAdjustment(string value)
            {
                controller.sendCommand("nvm_getset cutter_adjustment " + value, priority: 5);
            }

            /// <summary>
            /// Overwrites the threshold that pp_media_present compares the raw entry reading
            /// against. The default of 200 is created only when the variable is missing.
            /// </summary>
            internal void setEntrySensorThreshold(string value)
            {
                controller.sendCommand("setvar Media_present_treshold " + value, priority: 5);
            }

            internal void setDisableClamshellSensor(int value)
            {
                controller.sendCommand("nvm_getset disable_clamshell " + value, priority: 5);
            }

            /// <summary>
            /// A non-numeric reply gives 1. An empty string also makes Convert.ToInt32 throw, so
            /// the case where engine connection is off gives 1 as well.
            /// </summary>
            internal int getDisableClamshellSensor()
            {
                string cresult = controller.readParameterValue("nvm_getset disable_clamshell", priority: 5);
                try
                {
                    return Convert.ToInt32(cresult);
                }
                catch (Exception) { return 1; }
            }

            internal void removeDelayedSOJ()
            {
                controller.sendCommand("vars_getset pp_r2r_load_mm 0", priority: 1);
                controller.sendCommand("vars_getset pp_r2r_load_msec 0", priority: 1);
            }

            /// <summary>
            /// Copies r2rLoadMm and r2rLoadMsec from config into the engine's roll-to-roll load
            /// variables; removeDelayedSOJ writes 0 to both.
            /// </summary>
            internal void setDelayedSOJ()
            {
                controller.sendCommand("vars_getset pp_r2r_load_mm " + ConfigFileHandler.r2rLoadMm, priority: 1);
                controller.sendCommand("vars_getset pp_r2r_load_msec " + ConfigFileHandler.r2rLoadMsec, priority: 1);
            }


            internal void disableSOJcut(bool b)
            {
                if (b)
                {
                    controller.sendCommand("nvm_getset disable_soj_cut 1", priority: 1);
                }
                else
                {
                    controller.sendCommand("nvm_getset disable_soj_cut 0", priority: 1);
                }
            }

            /// <summary>
            /// StandbyTimeout is in seconds. _TimeoutDaemon reads it at the start of each
            /// countdown, so a change affects the next countdown, not one already running. Without
            /// an override, the configured R2R_cutTimeout is sent.
            /// </summary>
            internal void setR2RTimeout(int? valueOverride = null)
            {
                if (!valueOverride.HasValue)
                {
                    controller.sendCommand("setvar StandbyTimeout " + ConfigFileHandler.R2R_cutTimeout, priority: 3);
                }
                else
                {
                    controller.sendCommand("setvar StandbyTimeout " + valueOverride.Value, priority: 3);
                }
            }

            internal void disableEOJCut(bool disable)
            {
                if (disable)
                {
                    controller.sendCommand("vars_getset disable_eoj_cut 1", priority: 1);
                }
                else
                {
                    controller.sendCommand("vars_getset disable_eoj_cut 0", priority: 1);
                }
            }

            internal void stopR2RTimeoutDaemon()
            {
                controller.sendCommand("stopTimeoutDaemon", priority: 2);
                log.Debug("Timeout Daemon stopped by Liberty");
            }

        }

        /// <summary>
        /// Service actions. Most methods first fire the engine WentMaint event (some labelled
        /// CUSTOM MAINT) and/or the paper WentCut event, then send the procedure. Local state
        /// therefore changes before the engine acts. Many procedures run async on the engine, so
        /// these calls return before the work ends.
        /// </summary>
        public class Maintenance
        {

            private NSControllerOneThread controller;

            public Maintenance(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            public void UserRecovery(int level)
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint);
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("userRecovery", priority: 5);
            }

            public void ClearColorMix(int level)
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("clearColorMix", priority: 5);
            }

            public void Rehidrate()
            {
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand( "async_tcl {dy_rec} 0", priority: 5);
            }

            public void FullWipe()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint);
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("wipe_full", priority: 5);
            }

            public void fixFading()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("fixFading", priority: 5);
            }

            public void fixArtifacts()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut); 
                this.controller.sendCommand("fixArtifacts", priority: 5);
            }

            public void fixDrooling()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("fixDrooling", priority: 5);
            }

            public void BasicWipe()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint);
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("async_tcl { wipe_basic }", priority: 5);
            }

            /// <summary>
            /// Turns maintenance back on before UserRecovery(2), which fires WentMaint and a second
            /// WentCut after the one here.
            /// </summary>
            internal void MaintenanceApplicatorVersion()
            {
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("maint_enable 1", priority: 5);
                this.UserRecovery(2);
            }

            /// <summary>
            /// Fires only the engine event, not WentCut.
            /// </summary>
            public void circulateInk()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                this.controller.sendCommand("circulateInk", priority: 5);
            }

            public void systemDeprime()
            {
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint);
                MainController.PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                this.controller.sendCommand("systemDeprime", priority: 5);
            }

            public void ChangePrintHead()
            {
                this.controller.sendCommand("async_tcl { ph_release } ", priority: 5);
            }

            public string GetFwVersion()
            {
               return this.controller.readParameterValue("version", priority: 2).Trim();
            }

            /// <summary>
            /// A reply of 0 from clamshell_closed? means open. Empty or non-numeric text makes
            /// Convert throw, which gives false.
            /// </summary>
            public bool isClamshellOpen()
            {
                try
                {
                    return Convert.ToInt32(this.controller.readParameterValue("clamshell_closed?", priority: 5)) == 0;
                }
                catch (Exception)
                {

                    return false;
                }
            }

            /// <summary>
            /// Only a position containing eject down counts as absent; an empty reply counts as
            /// present.
            /// </summary>
            public bool isSSpresent()
            {
                string serviceStationState = this.controller.readParameterValue("ss_pos", priority: 5).Trim();
                if (serviceStationState.Contains("eject down"))
                {
                    return false;
                }

                return true;
            }

            internal void relesePHwoDeprime()
            {
                this.controller.sendCommand("ph_release 1", priority: 5);
            }

            /// <summary>
            /// Waits for the ss_eject reply and returns true whenever no exception reaches here,
            /// whatever the reply says.
            /// </summary>
            internal bool ejectServiceStation()
            {
                try
                {
                    this.controller.readParameterValue("ss_eject", priority: 5);
                    return true;
                }
                catch (Exception e)
                {
                    MetroMessageBox.ShowSync(Window1.instance, "Exception at ejectServiceStation: " + e.ToString(), "");
                    return false;
                }
            }

            public string getServiveStationPosition()
            {
                return this.controller.readParameterValue("ss_pos h", priority: 5).Trim();
            }

            /// <summary>
            /// The level is inserted straight into ids_prime inside async_tcl, between the same
            /// evtlog 0x71 6 and 7 pair the maintenance procedures use.
            /// </summary>
            internal void PrimePrintheadToLevel(int level)
            {
                this.controller.sendCommand("async_tcl { evtlog 0x71 6; ids_prime " + level + "  ; evtlog 0x71 7 }", priority: 5);
                log.Debug("PrimePrintheadToLevel: " + level);
            }

            /// <summary>
            /// The script runs in the foreground with a 120000 timeout passed through
            /// executeScript; pumpAir passes 240000 for its two pump runs.
            /// </summary>
            internal void pumpWater()
            {
                this.controller.executeScript("ids_valve openink; ids_pump 130 230", timeout: 120000);
            }

            internal void pumpAir()
            {
                this.controller.executeScript("ids_pump 130 130; ids_valve openair; ids_pump 130 120", timeout: 240000);
            }

            internal void PrimePrinthead()
            {
                this.controller.sendCommand("async_tcl { ids_prime } ", priority: 5);
            }

            internal void DeprimePrinthead()
            {
                this.controller.sendCommand("async_tcl { ids_deprime_head } ", priority: 5);
            }

            /// <summary>
            /// InitializationFunctions pushes both reference signals from stored settings on each
            /// connection.
            /// </summary>
            internal void blackmarkRefsignal(int value)
            {
                this.controller.sendCommand("vars_getset pp_bm_msa_refsignal " + value, priority: 5);
            }

            internal void labelgapRefsignal(int value)
            {
                this.controller.sendCommand("vars_getset pp_lg_msa_refsignal " + value, priority: 5);
            }

            internal void HomeServiceStation()
            {
                this.controller.sendCommand("async_tcl { ss_home } ", priority: 5);
            }

            internal void ResetEngine()
            {
                this.controller.sendCommand("async_tcl { reset } ", priority: 5);
            }

            /// <summary>
            /// on sends disableKWS 0, which puts ph_set_kws on its active branch; off sends 1.
            /// </summary>
            internal void SwitchKWS(bool on)
            {
                if (on)
                {
                    this.controller.sendCommand("disableKWS 0", priority: 5);
                }
                else
                {
                    this.controller.sendCommand("disableKWS 1", priority: 5);
                }
            }

            internal void CleanRollers()
            {
                this.controller.sendCommand("cleanRollers", priority: 5);
            }

            internal void DisableMaintenance()
            {
                this.controller.sendCommand("maint_enable 0", priority: 5);
            }

            internal void EnableMaintenance()
            {
                this.controller.sendCommand("maint_enable 1", priority: 5);
            }

            internal void close_Ids_valve()
            {
                this.controller.sendCommand("ids_valve closed", priority: 5);
            }

            /// <summary>
            /// True only for a reply of 1. Empty gives false, and non-numeric text is logged and
            /// gives false.
            /// </summary>
            internal bool checkPrintHead()
            {
                try
                {
                    var printheadOk = this.controller.readParameterValue("ph_ok?", priority: 5).Trim();

                    if (printheadOk != "" && Convert.ToInt32(printheadOk) == 1)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    ApplicationLogger.Error("Exception at checkPrintHead: " + e.ToString());
                    return false;
                }
            }
            
        }

        /// <summary>
        /// Cut and Home use the engine's own procedures. The ApplicatorVersion methods rely on
        /// cutter_cut_replace and cutter_home_replace, which AddApplicatorFunctions has to send
        /// first.
        /// </summary>
        public class Cutter
        {
            private NSControllerOneThread controller;

            public Cutter(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            public void Cut()
            {
                this.controller.sendCommand("cutter_cut", priority: 2); 
            }

            /// <summary>
            /// CustomCut runs without async_tcl, so this query's reply comes after its moves and
            /// cut.
            /// </summary>
            public void R2RCut()
            {
                this.controller.readParameterValue("CustomCut", priority: 2);
            }

            public void Home()
            {
                this.controller.sendCommand("cutter_home", priority: 2);
            }

            /// <summary>
            /// cutter_cut_replace increments this counter after each cut that raised no error.
            /// </summary>
            public string GetTotalCuts()
            {
                return this.controller.readParameterValue("nvm_getset cutter_cuts", priority: 5).Trim();
            }

            internal void CutApplicatorVersion()
            {
                this.controller.sendCommand("cutter_cut_replace ", priority: 2);
            }

            internal void CutterHomeApplicatorVersion()
            {
                this.controller.sendCommand("cutter_home_replace ", priority: 2);
            }
        }

        /// <summary>
        /// Paper feed, retract and sensor reads, mostly through procedures from AddMiscFunctions
        /// and the DeftclHandler set.
        /// </summary>
        public class PaperPath
        {

            private NSControllerOneThread controller;

            public PaperPath(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            /// <summary>
            /// Sends pp_pinch_media, waits 1 s and then queries pp_media_present. Any reply
            /// containing 1 counts as pinched; an empty reply does not.
            /// </summary>
            public bool PinchMedia()
            {
                this.controller.sendCommand("pp_pinch_media", priority: 2);
                System.Threading.Thread.Sleep(1000);

                string ret = this.controller.readParameterValue("pp_media_present", priority: 2);
                if (ret.Contains("1"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            
            public void RetractToEntry()
            {
                this.controller.readParameterValue("pp_retract_to_entry_custom", priority: 3);
            }

            public void SetLeftOffset(int distance)
            {
                this.controller.sendCommand("vars_getset left_adjustment " + distance, priority: 2);
            }

            /// <summary>
            /// Returns true as soon as the command is handed over. pp_unfeed_paper runs async on
            /// the engine, so the result says nothing about where the media ended up.
            /// </summary>
            public bool UnfeedPaper()
            {
                this.controller.sendCommand("pp_unfeed_paper", priority: 3);
                return true;
            }

            public void UnfeedUnchecked()
            {
                this.controller.sendCommand("uncheckedUnfeed", priority: 5);
            }

            internal void AsyncPinchMedia()
            {
                this.controller.sendCommand("async_tcl { pp_pinch_media } 0", priority: 5);
            }

            /// <summary>
            /// An empty reply is read as 0, which gives false.
            /// </summary>
            public bool CheckExitSensor()
            {
                try
                {
                    var exitSensor = this.controller.readParameterValue("gpio_pin_get PZONE_EXIT_SNSR", priority: 2);
                    var exitSensorValue = 0;
                    if (!String.IsNullOrEmpty(exitSensor))
                    {
                        exitSensorValue = Convert.ToInt32(exitSensor);
                    }
                    if (exitSensorValue == 1)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    ApplicationLogger.Error("Exception in CheckExitSensor: " + e.ToString());
                    return false;
                }
            }

            /// <summary>
            /// The same raw reading that pp_media_present compares with its threshold, where a
            /// value below the threshold means media present. Returns -1 when the reply is not a
            /// number, including the empty reply when engine connection is off.
            /// </summary>
            public int EntrySensorRawValue()
            {
                try
                {
                    return Convert.ToInt32(this.controller.readParameterValue("a2dread 3 1", priority: 3));
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            /// <summary>
            /// An empty reply gives false. Otherwise only 1 means present, and non-numeric text is
            /// logged and gives false.
            /// </summary>
            internal bool IsPaperPresent()
            {
                try
                {
                    var result = this.controller.readParameterValue("pp_media_present", priority: 2);
                    if(String.IsNullOrEmpty(result))
                    {
                        return false;
                    }
                    result.Trim();
                    log.Debug("pp_media_present result: " + result);
                    int returnValue = Convert.ToInt32(result);

                    if (returnValue == 1)
                    {
                        log.Debug("PAPER PRESENT : " + result);
                        return true;
                    }
                    else
                    {
                        log.Debug("PAPER NOT PRESENT : " + result);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    ApplicationLogger.Error("Error in IsPaperPresent: " + e.ToString());
                    return false;
                }
            }
            internal void ServiceStationGotoPrint()
            {
                this.controller.sendCommand("ss_goto print", priority: 5);
            }
            internal void ServiceStationGotoPrintR2R()
            {
                this.controller.sendCommand("ss_goto_r2r print", priority: 3);
            }

            /// <summary>
            /// The move and its wait are sent as one command at 6 ips. CalibrateMoveForward is the
            /// same command forward, at priority 2 instead of 3.
            /// </summary>
            internal void CalibrateMoveBack(int distance)
            {
               this.controller.sendCommand("servo_move PrintZone [pp_spd 6 ips] -[pp_enc " + distance +" mm]; servo_wait PrintZone -1",priority: 3);
            }

            internal void CalibrateMoveForward(int distance)
            {
                this.controller.sendCommand("servo_move PrintZone [pp_spd 6 ips] [pp_enc " + distance + " mm]; servo_wait PrintZone -1", priority: 2);
            }

            internal void AlignPaper()
            {
                this.controller.sendCommand("pp_load_paper_squaring", priority: 5);
            }

            /// <summary>
            /// Feeds ppPreloadLength mm, with any value of 0 or less replaced by 1, so a forward
            /// move is always sent. Example: -5 feeds 1 mm.
            /// </summary>
            internal void FeedApplicatorVersion()
            {
                int value = MainController.PaperManager.ppPreloadLength;
                if (value <= 0)
                {
                    value = 1;
                }

                this.controller.sendCommand("servo_move PrintZone [pp_spd 4 ips] [pp_enc " +  value + " mm]", priority: 5);
            }


            /// <summary>
            /// Moves forward by the print-to-cutter distance, waits, cuts with cutter_cut_replace
            /// and sends pp_unfeed_paper. Because that procedure runs async on the engine, the 5 s
            /// sleep on this thread is all that separates it from ss_goto cap.
            /// </summary>
            internal void UnFeedApplicatorVersion()
            {
                this.controller.sendCommand("servo_move PrintZone [pp_spd 4 ips] [pp_enc " + (ConfigFileHandler.appl_print_to_cutter_distance_mm) + "  mm]", priority: 3);
                this.controller.sendCommand("servo_wait PrintZone ", priority: 3);
                this.controller.sendCommand("cutter_cut_replace", priority: 3);
                this.controller.sendCommand("pp_unfeed_paper" , priority: 3);
                System.Threading.Thread.Sleep(5000);
                this.controller.sendCommand("ss_goto cap", priority: 3);
            }
        }

        /// <summary>
        /// Cancel, UnsafeCancel and Resume go through readParameterValue and return after the
        /// reply; the other methods send without waiting. PauseWithDaemon only requests a pause,
        /// which _PauseDaemon carries out at the next page start, while Pause pauses at once.
        /// </summary>
        public class JobControl
        {
            private NSControllerOneThread controller;

            public JobControl(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            public void Cancel()
            {
                this.controller.readParameterValue("SafeJobCancel", priority: 2);
            }

            public void UnsafeCancel()
            {
                this.controller.readParameterValue("mech_cancel", priority: 2);
            }

            public void Pause()
            {
                this.controller.sendCommand("mech_pause 1", priority: 2);
            }

            public void PauseWithDaemon()
            {
                this.controller.sendCommand("pause_replace 1", priority: 2);
            }

            public void Resume()
            {
                this.controller.readParameterValue("pause_replace 0", priority: 2);
            }

            /// <summary>
            /// startTimeoutDaemon restarts the countdown from the full StandbyTimeout even when one
            /// is already running.
            /// </summary>
            public void RestartTimeout()
            {
                this.controller.sendCommand("startTimeoutDaemon", priority: 2);
            }

            public void StopTimeout()
            {
                this.controller.sendCommand("stopTimeoutDaemon", priority: 2);
            }
        }

        /// <summary>
        /// Ink queries built on ids_* commands and cm_stats, the latter parsed by
        /// HelperUtils.parseCM_STATS.
        /// </summary>
        public class Consumables
        {
            private NSControllerOneThread controller;

            public Consumables(NSControllerOneThread controller)
            {
                this.controller = controller;
            }

            public void InkRetestLow()
            {
                this.controller.sendCommand("ids_retest_low", priority: 5);
            }

            /// <summary>
            /// A blank reply, including the empty string when engine connection is off, becomes NO.
            /// Otherwise the engine text is returned without trimming.
            /// </summary>
            public string IsCartrideLow()
            {
                string temp = this.controller.readParameterValue("ids_low",priority : 5);
                if(temp.Trim() == "")
                {
                    return "NO";
                }
                return temp;
            }

            public string IsCartrideOut()
            {
                string temp = this.controller.readParameterValue("ids_out", priority: 5);
                if (temp.Trim() == "")
                {
                    return "NO";
                }
                return temp;
            }


            

            /// <summary>
            /// Returns 0 when there is no QA support. Otherwise it sums every value of every colour
            /// parsed from cm_stats. Above 1,300,000,000 it logs, writes zeros to the C, M, Y, K1
            /// and K2 stats and returns 0 instead of the total. Example: a sum of 1,400,000,000
            /// triggers the reset and yields 0. Any exception is logged and also gives 0.
            /// </summary>
            public long GetTotalInkUnits()
            {
                try 
                {
                    if (!ConfigFileHandler.hasQA)
                    {
                        return 0;
                    }
                    long totalUnits = 0;
                    string result = this.controller.readParameterValue("cm_stats", priority: 5);
                    var colorUnitDict = HelperUtils.parseCM_STATS(result);

                    foreach (var item in colorUnitDict)
                    {
                        totalUnits += item.Value.Sum();
                    }
                    if (totalUnits > 1300000000)
                    {
                        ApplicationLogger.Info("cm_stats value over the threshold, cm_stats cleared... value: " + totalUnits);
                            // Uses the static instance rather than this.controller. Both are the
                            // single object the private constructor creates through Instance.
                            NSControllerOneThread.instance.readParameterValue("cm_stats C 0 0 0 0", priority: 5);
                            NSControllerOneThread.instance.readParameterValue("cm_stats M 0 0 0 0", priority: 5);
                            NSControllerOneThread.instance.readParameterValue("cm_stats Y 0 0 0 0", priority: 5);
                            NSControllerOneThread.instance.readParameterValue("cm_stats K1 0 0 0 0", priority: 5);
                            NSControllerOneThread.instance.readParameterValue("cm_stats K2 0 0 0 0", priority: 5);
                            return 0;
                    }

                    return totalUnits;
                 }
                catch (Exception e)
                {
                    ApplicationLogger.Error("Error in GetTotalInkUnits,  ex:" + e.ToString());
                    return 0;
                }
            }

            /// <summary>
            /// Returns a 5 by 3 array. Row i is the i-th colour in the order the parsed dictionary
            /// enumerates, and column j is its j-th value. Without QA support, or when parsing does
            /// not give exactly five colours, the array is returned with all values 0. There is no
            /// catch here, so a colour with fewer than three values throws to the caller.
            /// </summary>
            internal long[,] GetInkStatus()
            {
                long[,] inkUnits = new long[5,3];
                if (!ConfigFileHandler.hasQA)
                {
                    return inkUnits;
                }

                string result = this.controller.readParameterValue("cm_stats", priority: 5);
                var colorUnitDict = HelperUtils.parseCM_STATS(result);                
                if (colorUnitDict.Count != 5)
                {
                    ApplicationLogger.Error("GetInkStatus received incomplete cm_stats values");
                    return inkUnits;
                }
                for (int i = 0; i < 5; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        inkUnits[i,j] = colorUnitDict.Values.ToArray()[i][j];
                    }
                }

                return inkUnits;
            }
        }
    }
}
