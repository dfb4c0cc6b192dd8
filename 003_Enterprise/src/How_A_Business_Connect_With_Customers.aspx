<%@ Page Title="How A Business Connect With Customers" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.How_A_Business_Connect_With_Customers" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>How A Business Connect With Customers</h1>
</asp:Content>
