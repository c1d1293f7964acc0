/*
 * Adds two rows to PERIPHERALS and checks how a client lists them and keeps one selected
 * peripheral per endpoint.
 */
using System;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class PeripheralTests
    {
        [Fact]
        public void PeripheralsAreListedAndSelectedPerEndpoint()
        {
            // peripherals are provisioned like any tuning row
            ServiceFixture.Execute("INSERT INTO PERIPHERALS (id, brand, model, bitmap) VALUES (@id, @brand, @model, @bitmap)",
                "@id", 7, "@brand", "Brand A", "@model", "Model A", "@bitmap", new byte[] { 1 });
            ServiceFixture.Execute("INSERT INTO PERIPHERALS (id, brand, model, bitmap) VALUES (@id, @brand, @model, @bitmap)",
                "@id", 9, "@brand", "Brand B", "@model", "Model B", "@bitmap", new byte[] { 2, 3, 4 });
            GalviVia client = ServiceFixture.Client();

            Assert.Equal(2, client.PeripheralCount);
            string brand, model;
            byte[] bitmap;
            // Index 1 is the second row, id 9, so the index is a position in the list, not the id;
            // index 2 is past the end and must throw.
            client.GetPeripheralData(1, out brand, out model, out bitmap);
            Assert.Equal("Brand B", brand);
            Assert.Equal("Model B", model);
            Assert.Equal(new byte[] { 2, 3, 4 }, bitmap);
            Assert.ThrowsAny<Exception>(() => client.GetPeripheralData(2, out brand, out model, out bitmap));

            // -1 means no peripheral is chosen for endpoint 0.
            Assert.Equal(-1, client.GetSelectedPeripheral(0));
            client.SelectPeripheral(0, 1);
            Assert.Equal(1, client.GetSelectedPeripheral(0));
            client.SelectedEndpoint = 0;
            // The one-argument call sets the peripheral of the selected endpoint, changing 1 to 0.
            client.SelectPeripheral(0);
            Assert.Equal(0, client.GetSelectedPeripheral(0));
        }
    }
}
