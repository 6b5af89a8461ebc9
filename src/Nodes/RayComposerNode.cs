/*
 * Drives RayComposer laser DAC devices from a vvvv node: the constructor fills the device enum,
 * and each Evaluate call opens or closes the chosen device, switches laser output, writes a frame
 * on a bang, reports readiness and exchanges DMX data. All device calls share the deviceHandle
 * field, which is opened only in processDeviceId and reset to -1 there or in Dispose. Evaluate
 * handles device selection first, so a device opened this frame is already used by the enable,
 * frame and DMX steps after it. spreadsToPoints turns the normalised X/Y and colour spreads into
 * 16-bit point values, which processWriteFrame sends with a clamped sampling rate and repetition
 * count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using VVVV.PluginInterfaces.V2;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V1;

using RayComposer;

namespace VVVV.Nodes
{
    #region PluginInfo
    [PluginInfo(
        AutoEvaluate = true,
        Name = "RayComposer",
        Category = "Devices",
        Help = "RayComposer ILDA DAC devices",
        Author = "RayComposer - Jordan Smith",
        Tags = "Laser, ILDA, DMX")]
    #endregion PluginInfo
    public class RayComposerNode : IPluginEvaluate, IPluginBase, IDisposable
    {
        #region Inputs and Outputs

        /// <summary>
        /// X and Y in -1..1 are scaled by spreadsToPoints to signed 16-bit coordinates;
        /// out-of-range values are clamped there.
        /// </summary>
        [Input("X", MaxValue = 1.0, MinValue = -1.0, DefaultValue = 0.0)]
        public ISpread<double> xInput;

        [Input("Y", MaxValue = 1.0, MinValue = -1.0, DefaultValue = 0.0)]
        public ISpread<double> yInput;

        /// <summary>
        /// Colour, intensity and the two user channels in 0..1 are scaled to 0..65535 in
        /// spreadsToPoints.
        /// </summary>
        [Input("Red", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0)]
        public ISpread<double> redInput;

        [Input("Green", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0)]
        public ISpread<double> greenInput;

        [Input("Blue", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0)]
        public ISpread<double> blueInput;

        [Input("Intensity", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0, Visibility = PinVisibility.Hidden)]
        public ISpread<double> intensityInput;
        
        [Input("User1", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0, Visibility = PinVisibility.Hidden)]
        public ISpread<double> user1Input;

        [Input("User2", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0, Visibility = PinVisibility.Hidden)]
        public ISpread<double> user2Input;

        /// <summary>
        /// Read only by processWriteFrame, which keeps 1 for negative values and caps the count at
        /// 65535.
        /// </summary>
        [Input("Repetitions", MaxValue = 65535.0, MinValue = 0.0, DefaultValue = 1.0, IsSingle = true, Visibility = PinVisibility.OnlyInspector)]
        public ISpread<int> repetitions;

        /// <summary>
        /// Capped in processWriteFrame to the device's reported maximum speed; with no slices at
        /// all, a rate of 12000 is used instead of this default.
        /// </summary>
        [Input("Sampling Rate", MaxValue = 200000.0, MinValue = 1.0, DefaultValue = 10000.0, IsSingle = true, Visibility = PinVisibility.OnlyInspector)]
        public ISpread<int> samplingRate;

        /// <summary>
        /// A frame is written only on the Evaluate in which this slice changes and is true.
        /// </summary>
        [Input("Write Frame", IsSingle = true, IsBang = true)]
        public IDiffSpread<bool> writeFrame;

        /// <summary>
        /// Starts or stops output only when toggled; processDeviceId reapplies an on state after
        /// opening a device, because the toggle does not change then.
        /// </summary>
        [Input("Laser Enable", IsSingle = true, IsToggle = true)]
        public IDiffSpread<bool> enable;

        /// <summary>
        /// Set to a single slice on every Evaluate from checkReady.
        /// </summary>
        [Output("Ready")]
        public ISpread<bool> readyOutput;

        /// <summary>
        /// Unlike the laser toggle, both DMX enables are polled, so while on, data is sent or
        /// received on every Evaluate.
        /// </summary>
        [Input("DMX Sender Enable", IsSingle = true, IsToggle = true)]
        public IDiffSpread<bool> dmxOutputEnable;

        /// <summary>
        /// Up to 512 slices in 0..1, sent as one byte per channel.
        /// </summary>
        [Input("DMX Sender", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0)]
        public ISpread<double> dmxOutput;

        [Input("DMX Receiver Enable", IsSingle = true, IsToggle = true)]
        public IDiffSpread<bool> dmxInputEnable;

        /// <summary>
        /// Holds 512 slices after a successful receive and none after a failed update or read.
        /// </summary>
        [Output("DMX Receiver", MaxValue = 1.0, MinValue = 0.0, DefaultValue = 0.0)]
        public ISpread<double> dmxInput;

        /// <summary>
        /// Entries come from the constructor; the chosen entry's name is passed to RCOpenDevice,
        /// and None means no device.
        /// </summary>
        [Config("Device Id", EnumName = "RayComposerDevicesEnum", DefaultEnumEntry = "None", IsSingle = true)]
        public IDiffSpread<EnumEntry> deviceId;

        [Import()]
        public ILogger FLogger;
        /// <summary>
        /// -1 while no device is open; a negative handle makes the device methods return early.
        /// </summary>
        private int deviceHandle;      

        #endregion

        #region constructor/destructor

        [ImportingConstructor]
        public RayComposerNode()
        {
            deviceHandle = -1;

            //
            // Get list of devices and add it as an Enum
            //
            int numDevices = RCDev.RCEnumerateDevices();

            // A negative count leaves the enum untouched; with zero devices it holds only None.
            if (numDevices < 0)
            {
                return; // No devices
            }


            List<string> deviceName = new List<string>();

            // None is first and is the default entry, so a new node opens nothing until a device
            // is picked.
            deviceName.Add("None");

            for (int ii = 0; ii < numDevices; ii++)
            {
                string id;

                // Indices run from 0 to numDevices-1, and each ID string becomes an enum entry
                // that RCOpenDevice later receives unchanged.
                RCDev.RCDeviceID((uint)ii, out id);

                deviceName.Add(id);
            }

            EnumManager.UpdateEnum("RayComposerDevicesEnum", "None", deviceName.ToArray());
        }

        public void Dispose()
        {
            // Resetting the handle after closing makes a repeated Dispose call do nothing.
            if (deviceHandle >= 0)
            {
                RCDev.RCCloseDevice(deviceHandle);
                deviceHandle = -1;
            }
        }
        #endregion constructor/destructor

        #region main loop
        public void Evaluate(int SpreadMax)
        {
            // Runs first so the steps below act on the device chosen this frame.
            if (this.deviceId.IsChanged)
            {
                processDeviceId();
            }

            if (enable.IsChanged && enable.SliceCount > 0)
            {
                processLaserEnable(enable[0]);
            }

            // The bang must be true as well as changed, so its falling edge does not write a
            // second frame.
            if (writeFrame.IsChanged && writeFrame.SliceCount > 0 && writeFrame[0])
            {
                processWriteFrame();
            }

            // Queried after any write, so Ready reflects the device state after this frame's
            // write.
            readyOutput.SliceCount = 1;
            readyOutput[0] = checkReady();

            if (dmxOutputEnable.SliceCount > 0 && dmxOutputEnable[0])
            {
                processDmxOutput();
            }

            if (dmxInputEnable.SliceCount > 0 && dmxInputEnable[0])
            {
                processDmxInput();
            }
        }
        #endregion main loop

        /// <summary>
        /// Closes any open device first, so choosing None, or a device that fails to open, leaves
        /// no device open.
        /// </summary>
        private void processDeviceId()
        {
            //
            // Close previously opened device.
            //
            if (deviceHandle >= 0)
            {
                RCDev.RCCloseDevice(deviceHandle);
                deviceHandle = -1;
            }

            //
            // Open new device.
            // Check for valid device id.
            //
            if (deviceId.SliceCount < 1)
            {
                return; // no entry
            }

            if (deviceId[0].Name == "None")
            {
                return; // None entry.
            }

            // A negative result is an error code; it stays in deviceHandle, which the other
            // methods treat as no device open.
            deviceHandle = RCDev.RCOpenDevice(deviceId[0].Name);

            if (deviceHandle < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} opening device {1}",deviceHandle, deviceId[0].Name);
                return;
            }

            FLogger.Log(LogType.Debug, "RayComposer: Device {0} successfully opened.", deviceId[0].Name);

            //
            // Turn on the output if on.
            //
            if (enable.SliceCount > 0 && enable[0])
            {
                processLaserEnable(true);
            }
        }

        /// <summary>
        /// Returns without an open device; start and stop errors are only logged.
        /// </summary>
        private void processLaserEnable(bool on)
        {
            int result;
            if (deviceHandle < 0)
            {
                return;
            }

            if (on)
            {
                result = RCDev.RCStartOutput(deviceHandle);
                if (result < 0)
                {
                    FLogger.Log(LogType.Debug, "RayComposer: Error {0} starting Laser Output.",result);
                    return;
                }
            }
            else
            {
                result = RCDev.RCStopOutput(deviceHandle);
                if (result < 0)
                {
                    FLogger.Log(LogType.Debug, "RayComposer: Error {0} stoping Laser Output.", result);
                }
            }
        }


        /// <summary>
        /// Returns false when the device is not ready or the write fails, and true once the frame
        /// is accepted.
        /// </summary>
        private bool processWriteFrame()
        {
            //
            // Check we are ready.
            //
            int result = RCDev.RCWaitForReady(deviceHandle, 0);
            // Negative is an error and zero means not ready; either way the frame is dropped, not
            // kept for later.
            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} waiting for ready.", result);
                return false;
            }

            if (result < 1)
            {
                return false;
            }

            //
            // Get sampling rate.
            //
            uint sRate = 12000;

            if (samplingRate.SliceCount > 0)
            {
                // The rate is raised to at least 1 before the uint cast, so a negative pin value
                // cannot wrap to a huge unsigned rate.
                if (samplingRate[0] < 1)
                {
                    sRate = 1;
                }
                else
                {
                    sRate = (uint)samplingRate[0];
                }
                
                // Make sure it doesn't exceed the maximum speed.
                result = RCDev.RCMaxSpeed(deviceHandle);
                // Clamped only when the device reports a positive maximum; e.g. a requested 200000
                // with a reported 30000 is sent as 30000.
                if (result > 0)
                {
                    if (sRate >= result)
                    {
                        sRate = (uint)result;
                    }
                }
            }

            //
            // Get repetitions
            //
            uint reps = 1;
            if (repetitions.SliceCount > 0)
            {
                // Negative counts keep the value 1 rather than wrapping through the uint cast.
                if (repetitions[0] >= 0)
                {
                    reps = (uint)repetitions[0];
                    if (reps > 65535)
                    {
                        reps = 65535;
                    }
                }
            }

            //
            // Get points
            //
            RCDev.RCPoint[] points;
            int numPoints;

            // Points are built at write time from the spreads' current values.
            spreadsToPoints(out points, out numPoints);

            //
            // Write frame
            //
            result = RCDev.RCWriteFrame(deviceHandle, points, (uint)numPoints, sRate, reps);

            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} writing Frame.", result);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one point per slice of the longest of the eight spreads and returns that length
        /// as count.
        /// </summary>
        private void spreadsToPoints(out RCDev.RCPoint[] points, out int count)
        {
            int sliceCount;

            // Work out max slice count.
            sliceCount = xInput.SliceCount;
            sliceCount = Math.Max(sliceCount, yInput.SliceCount);
            sliceCount = Math.Max(sliceCount, redInput.SliceCount);
            sliceCount = Math.Max(sliceCount, greenInput.SliceCount);
            sliceCount = Math.Max(sliceCount, blueInput.SliceCount);
            sliceCount = Math.Max(sliceCount, intensityInput.SliceCount);
            sliceCount = Math.Max(sliceCount,user1Input.SliceCount);
            sliceCount = Math.Max(sliceCount,user2Input.SliceCount);

            // Create points list.
            points = new RCDev.RCPoint[sliceCount];
            
            // Temporary storage because of the way slice indexing works.
            double tx = 0.0;
            // These are not reset per point, so a shorter spread repeats its last value for the
            // remaining points; e.g. with 3 X slices and 1 Red slice, all three points use Red
            // slice 0, and an empty spread gives 0.
            double ty = 0.0;
            double tr = 0.0;
            double tg = 0.0;
            double tb = 0.0;
            double ti = 0.0;
            double tu1 = 0.0;
            double tu2 = 0.0;

            for (int ii = 0; ii < sliceCount; ii++)
            {
                //
                // Copy spreads into point elements.
                //
                if (ii < xInput.SliceCount)
                {
                    // Maps -1..1 onto -32768..32767: 1.0 gives 32767.5-0.5 = 32767, -1.0 gives
                    // -32768, and 0.0 gives -0.5, which the Int16 cast truncates to 0.
                    tx = xInput[ii] * 32767.5 - 0.5;
                    if (tx > 32767.0)
                    {
                        tx = 32767.0;
                    }
                    if (tx < -32768.0)
                    {
                        tx = -32768.0;
                    }
                }

                if (ii < yInput.SliceCount)
                {
                    ty = yInput[ii] * 32767.5 - 0.5;
                    if (ty > 32767.0)
                    {
                        ty = 32767.0;
                    }
                    if (ty < -32768.0)
                    {
                        ty = -32768.0;
                    }
                }

                if (ii < redInput.SliceCount)
                {
                    // 0..1 becomes 0..65535; e.g. 0.5 gives 32767.5, which the UInt16 cast
                    // truncates to 32767.
                    tr = redInput[ii] * 65535.0;
                    if (tr > 65535.0)
                    {
                        tr = 65535.0;
                    }
                    if (tr < 0.0)
                    {
                        tr = 0.0;
                    }
                }

                if (ii < greenInput.SliceCount)
                {
                    tg = greenInput[ii] * 65535.0;
                    if (tg > 65535.0)
                    {
                        tg = 65535.0;
                    }
                    if (tg < 0.0)
                    {
                        tg = 0.0;
                    }
                }

                if (ii < blueInput.SliceCount)
                {
                    tb = blueInput[ii] * 65535.0;
                    if (tb > 65535.0)
                    {
                        tb = 65535.0;
                    }
                    if (tb < 0.0)
                    {
                        tb = 0.0;
                    }
                }

                if (ii < intensityInput.SliceCount)
                {
                    ti = intensityInput[ii] * 65535.0;
                    if (ti > 65535.0)
                    {
                        ti = 65535.0;
                    }
                    if (ti < 0.0)
                    {
                        ti = 0.0;
                    }
                }

                if (ii < user1Input.SliceCount)
                {
                    tu1 = user1Input[ii] * 65535.0;
                    if (tu1 > 65535.0)
                    {
                        tu1 = 65535.0;
                    }
                    if (tu1 < 0.0)
                    {
                        tu1 = 0.0;
                    }
                }

                if (ii < user2Input.SliceCount)
                {
                    tu2 = user2Input[ii] * 65535.0;
                    if (tu2 > 65535.0)
                    {
                        tu2 = 65535.0;
                    }
                    if (tu2 < 0.0)
                    {
                        tu2 = 0.0;
                    }
                }

                // The clamps above keep each value inside the Int16 and UInt16 ranges, so these
                // casts only truncate toward zero.
                points[ii].x = (Int16)tx;
                points[ii].y = (Int16)ty;
                points[ii].red = (UInt16)tr;
                points[ii].green = (UInt16)tg;
                points[ii].blue = (UInt16)tb;
                points[ii].intensity = (UInt16)ti;

                points[ii].user1 = (UInt16)tu1;
                points[ii].user2 = (UInt16)tu2;
            }

            count = sliceCount;
        }
        
        // Tests if the device is ready.
        private bool checkReady()
        {
            // Not ready if not open.
            if (deviceHandle < 0)
            {
                return false;
            }

            // Not ready if we aren't set to output laser.
            if (enable.SliceCount < 1)
            {
                return false;
            }
            if (!enable[0])
            {
                return false;
            }

            // Wait for ready.
            int result = RCDev.RCWaitForReady(deviceHandle, 0);
            // Called on every Evaluate while output is enabled, so a persisting error is logged
            // once per frame.
            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} waiting for ready.",result);
                return false;
            }

            // Negatives have already returned, so this only catches 0, which means not ready.
            if (result <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the DMX Sender spread to universe 0 on every Evaluate while enabled.
        /// </summary>
        private void processDmxOutput()
        {
            if (deviceHandle < 0)
            {
                return;
            }

            //
            // Get number of slices.
            //
            int count = dmxOutput.SliceCount;

            // DMX carries at most 512 channels per universe, so extra slices are dropped; an empty
            // spread sends nothing.
            if (count > 512)
            {
                count = 512;
            }
            
            if (count < 1)
            {
                return;
            }

            //
            // Nab all the values.
            //
            byte[] frame = new byte[count];

            int ii;

            double value;
            for (ii = 0; ii < count; ii++)
            {
                // 0..1 becomes 0..255 and the byte cast truncates, e.g. 0.5 gives 127.5 and sends
                // 127.
                value = dmxOutput[ii] * 255.0;

                if (value > 255.0)
                {
                    value = 255.0;
                }
                
                if (value < 0.0)
                {
                    value = 0.0;
                }
                
                frame[ii] = (byte)value;
            }

            //
            // Write to output universe
            //
            int result = RCDev.RCUniverseWrite(deviceHandle, 0, 0, frame, (uint)count);
            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} writing DMX Data.", result);
                return;
            }
                        
            // Update (send).
            // Note this isn't quite correct because:
            // - Devices with more than one Universe can be updated independently.
            // - RCDev.RCWriteFrame() also updates all universes.
            //
            result = RCDev.RCUniverseUpdate(deviceHandle, 0);
            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} updating Output Universe.", result);
            }
        }

        /// <summary>
        /// Refreshes universe 1 before reading so the values come from this update, then publishes
        /// 512 channels as 0..1.
        /// </summary>
        private void processDmxInput()
        {
            if (deviceHandle < 0)
            {
                return;
            }

            //
            // Update (receive).
            //
            int result = RCDev.RCUniverseUpdate(deviceHandle, 1);
            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} updating Input Universe.", result);
                // Clearing the output on failure keeps stale channel values from appearing
                // current.
                dmxInput.SliceCount = 0;
                return;
            }

            // Read from input universe.
            int count = 512;
            byte[] frame = new byte[count];
            result = RCDev.RCUniverseRead(deviceHandle, 1, 0, ref frame, (uint)count);

            if (result < 0)
            {
                FLogger.Log(LogType.Debug, "RayComposer: Error {0} reading DMX Data.", result);
                dmxInput.SliceCount = 0;
                return;
            }

            // Update spreads.
            dmxInput.SliceCount = count;
            for (int ii = 0; ii < count; ii++)
            {
                // Each byte is divided by 255, so 255 becomes 1.0 and 128 about 0.502.
                dmxInput[ii] = frame[ii] / 255.0;
            }
        }
    }

}
